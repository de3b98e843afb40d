using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261130181059_AddLegacyTagFiltersPending")]
    public partial class AddLegacyTagFiltersPending : Migration
    {
        /// <summary>
        /// Empty constructor; the migration is identified by the Migration attribute id and bound
        /// to PelvaZoDbContext.
        /// </summary>
        public AddLegacyTagFiltersPending() { }
    }
}
