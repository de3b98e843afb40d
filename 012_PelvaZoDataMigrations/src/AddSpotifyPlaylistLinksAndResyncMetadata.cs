using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260416203442_AddSpotifyPlaylistLinksAndResyncMetadata")]
    public partial class AddSpotifyPlaylistLinksAndResyncMetadata : Migration
    {
    }
}
