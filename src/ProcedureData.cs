/*
 * Serializable procedure state: current phase name and expected call.
 */
using System;

[Serializable]
public class ProcedureData
{
    public string currentPhase;
    public string expectedCall;
}
