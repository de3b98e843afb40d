using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    internal partial class PelvaZoDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Empty constructor; the snapshot gets its model from BuildModel, which EF Core tooling
        /// overrides and compares against the current model when adding migrations.
        /// </summary>
        public PelvaZoDbContextModelSnapshot()
        {
        }
    }
}
