/*
 * Serializable payload grouping procedure fields, status lights and log entries.
 */
using System;

[Serializable]
public class BridgePayload
{
    public ProcedureData procedure;
    public LightsData lights;
    public LogEntry[] log;
}
