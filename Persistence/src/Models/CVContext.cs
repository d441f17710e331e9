using Microsoft.EntityFrameworkCore;

namespace Persistance.Models;

/// <summary>The EF Core context the unit of work saves through. It maps no entities.</summary>
public class CVContext : DbContext
{
    public CVContext(DbContextOptions<CVContext> options) : base(options)
    {
    }
}
