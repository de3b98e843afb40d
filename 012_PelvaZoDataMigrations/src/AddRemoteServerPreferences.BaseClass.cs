#nullable disable

namespace PelvaZo.Data.Migrations;

/// <inheritdoc />
public partial class AddRemoteServerPreferences : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
