/*
 * Carries one collection class record as settable properties; all but the two integer ids are
 * nullable, so absent values stay null.
 */
namespace Application.Dtos;

public class ACollectionClassDto
{
    public int Id { get; set; }
    public int CollectionClassID { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool? Distinct { get; set; }
    public bool? Status { get; set; }
    public bool? ViewActive { get; set; }
    public string? CLASSREF { get; set; }
    public bool? Locked { get; set; }
    public int? Priority { get; set; }
}
