/*
 * Exception with only a message; a malformed continuation token raises it.
 */
namespace Dx.Api.Domain.Exceptions;

public class BadRequestException : Exception
{
    public BadRequestException(string message) : base(message)
    {
    }
}
