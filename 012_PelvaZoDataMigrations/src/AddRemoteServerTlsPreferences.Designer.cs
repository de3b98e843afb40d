using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260422191713_AddRemoteServerTlsPreferences")]
    public partial class AddRemoteServerTlsPreferences : Migration
    {
    }
}
