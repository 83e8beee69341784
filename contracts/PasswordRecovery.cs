/*
 * Bodies for starting and completing password recovery with a Telegram code, and the API's error
 * body.
 */
namespace ObroTia.Contracts;

public sealed record PasswordRecoveryStartRequest(string Login, string Telegram);

public sealed record PasswordRecoveryCompleteRequest(string RequestId, string Code, string NewPassword);

public sealed record TelegramStartResponse(string RequestId, string Message);

public sealed record ApiError(string Error);
