namespace VelroTia.ViewModels
{
    /// <summary>
    /// Equality compares Cidr, IsLocal and Hint together; all three must match.
    /// </summary>
    public sealed record SubnetSuggestion(string Cidr, bool IsLocal, string Hint);
}
