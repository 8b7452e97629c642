/*
 * The four states a token can be in: valid, expiring, expired or pending.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired,
    Pending,
}
