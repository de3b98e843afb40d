using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    public partial class DapSyncStageProvenance : Migration
    {
    }
}
