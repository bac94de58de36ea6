namespace Bridge.Kit;

/// <summary>A message the interface shows as it is, so it must read as a plain sentence.</summary>
public sealed class Plain(string message) : Exception(message);
