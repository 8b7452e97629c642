/*
 * Gives the runtime type name of an object, without namespace, for log text.
 */
namespace Shared.Extensions;

public static class ObjectExtensions
{
    public static string PrintClassName(this object obj) => obj.GetType().Name;
}
