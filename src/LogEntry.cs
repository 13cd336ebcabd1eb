/*
 * Serializable log line made of a type tag and its text.
 */
using System;

[Serializable]
public class LogEntry
{
    public string type;
    public string text;
}
