/*
 * Five policy layers, and whether a policy only reports or enforces.
 */
namespace CyriTra;

public enum PolicyLayer
{
    Envelope,
    Host,
    Net,
    Consent,
    Internal,
}

public enum PolicyMode
{
    Report,
    Enforce,
}
