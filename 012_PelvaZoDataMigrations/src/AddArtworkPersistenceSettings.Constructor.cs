using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    public partial class AddArtworkPersistenceSettings : Migration
    {
        public AddArtworkPersistenceSettings()
        {
        }
    }
}
