/*
 * An exception type that adds no members to Exception.
 */
namespace Shared.Base.Exceptions;

public class OperationFailedException : Exception
{
}
