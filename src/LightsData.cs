/*
 * Serializable set of four on/off status light flags.
 */
using System;

[Serializable]
public class LightsData
{
    public bool pilot;
    public bool capcom;
    public bool verify;
    public bool alert;
}
