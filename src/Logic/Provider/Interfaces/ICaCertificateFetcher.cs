/*
 * Declares asynchronous fetches of CA certificate text, one for a controller URL and one for the
 * next CA.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.Logic.Components.Controller.Types;

public interface ICaCertificateFetcher
{
    Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl);

    Task<string> GetNextCaCertificateAsync();
}
