/*
 * ToMsg ignores the key and always returns the given default message.
 */
namespace Talletro.Shared;

public static class MessageExtensions
{
    public static string ToMsg(this string key, string defaultMessage) => defaultMessage;
}
