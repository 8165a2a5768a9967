namespace PC_Scope {
    /// <summary>
    /// What one CtOpcAutoCapture update did: nothing, took the reference (Capture), or dropped it
    /// (Cleared).
    /// </summary>
    internal enum CtOpcAutoEvent { None, Capture, Cleared }
}
