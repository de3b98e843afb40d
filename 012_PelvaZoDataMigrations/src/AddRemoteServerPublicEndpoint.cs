using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260923134520_AddRemoteServerPublicEndpoint")]
    public partial class AddRemoteServerPublicEndpoint : Migration
    {
    }
}
