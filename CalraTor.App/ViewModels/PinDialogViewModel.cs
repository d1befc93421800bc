namespace CalraTor.App.ViewModels;

// PIN answers specifically. ForgotPin means "Forgot your PIN?":
// wipe, sign back in, re-PIN.
public sealed record PinRequest(
    string Title,
    string Message,
    bool IsNew = false,
    bool OfferReset = false,
    string OkText = "OK",
    string CancelText = "Cancel");

/// <summary>
/// Pin is null when no PIN was given, such as on cancel or when ForgotPin is set.
/// </summary>
public sealed record PinAnswer(string? Pin, bool ForgotPin);
