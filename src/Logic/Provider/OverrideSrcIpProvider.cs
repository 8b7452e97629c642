/*
 * Holds an override source IP and raises OnOverrideSrcUpdated only when an assignment changes the
 * value; assigning an equal string stays silent.
 */
namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private String _overrideSrcIp;

    public event Action OnOverrideSrcUpdated;

    public String OverrideSrcIp
    {
        get => this._overrideSrcIp;
        set
        {
            String oldValue = this._overrideSrcIp;
            this._overrideSrcIp = value;

            if (this._overrideSrcIp != oldValue)
            {
                this.OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
