using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddFileOrgFavoritesSyncTables : Migration
    {
    }
}
