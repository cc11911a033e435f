/*
 * A two-state span outcome: OK is 0 and ERROR is 1.
 */
namespace WelriFen.Extension.Telemetry;

internal enum TraceSpanStatus
{
    OK,
    ERROR
}
