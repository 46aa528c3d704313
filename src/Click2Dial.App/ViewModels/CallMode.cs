/*
 * Call states (idle, ringing, in call) with fixed numeric values.
 */
namespace Click2Dial.App.ViewModels;

public enum CallMode
{
    Idle = 0,
    Ringing = 1,
    InCall = 2,
}
