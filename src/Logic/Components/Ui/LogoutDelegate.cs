/*
 * Logout callback: whether to skip the logout banner, and the error.
 */
namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.Logic.Components.Ui.Types;

public delegate void LogoutDelegate(bool ignoreLogoutBanner, ErrorMessage errorMessage);
