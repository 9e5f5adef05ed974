/*
 * Exception with only a message; updating a missing row raises it.
 */
namespace Dx.Api.Domain.Exceptions;

public class IntegrationException : Exception
{
    public IntegrationException(string message) : base(message)
    {
    }
}
