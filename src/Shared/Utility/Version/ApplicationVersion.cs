namespace Shared.Utility.Version;

public class ApplicationVersion
{
    public static ApplicationVersion Current() => throw new NotImplementedException();

    public string Version { get; set; }
}
