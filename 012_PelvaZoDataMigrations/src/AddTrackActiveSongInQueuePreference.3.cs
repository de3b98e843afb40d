using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260717000454_AddTrackActiveSongInQueuePreference")]
    public partial class AddTrackActiveSongInQueuePreference : Migration
    {
    }
}
