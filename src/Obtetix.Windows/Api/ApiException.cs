/*
 * Exception that carries a numeric status code and a string error code along with its message.
 */
using System;

namespace Obtetix.Windows;

public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }
    public string Code { get; }
}
