namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// An id, name and value entry: dropdown items, user-defined field assignments (IdExp with Value)
/// and hub connection bookkeeping.
/// </summary>
public class Item
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public string Description { get; set; }
    public int IdExp { get; set; }
}
