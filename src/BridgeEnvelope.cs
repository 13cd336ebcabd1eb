/*
 * Serializable message shape pairing a type string with a payload object.
 */
using System;

[Serializable]
public class BridgeEnvelope
{
    public string type;
    public BridgePayload payload;
}
