#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PelvaZoDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260405220959_AddForcedOfflineMode")]
    public partial class AddForcedOfflineMode : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
