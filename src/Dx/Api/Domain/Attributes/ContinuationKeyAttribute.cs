namespace Dx.Api.Domain.Attributes;

/// <summary>
/// Marks a property as part of the keyset paging key; Order sets its place in the key.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ContinuationKeyAttribute : Attribute
{
    public int Order { get; set; }
}
