namespace WelriFen.Extension.Telemetry
{
    internal enum TraceSpanStatus
    {
        OK = 0,
        ERROR = 1,
    }
}
