namespace PC_Scope {
    /// <summary>
    /// What one PC Auto trace shows: no judgeable curve (Invalid), a curve of no known kind
    /// (Unknown), or the component kind it reads as.
    /// </summary>
    internal enum CtEvidenceKind { Unknown, Invalid, Short, Resistor, Capacitor, Inductor }
}
