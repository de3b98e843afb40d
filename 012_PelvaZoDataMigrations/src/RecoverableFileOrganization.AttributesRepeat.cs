using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261013182030_RecoverableFileOrganization")]
    // ReSharper disable once PartialTypeWithSinglePart, ClassNeverInstantiated.Global
    public partial class RecoverableFileOrganization : Migration;
}
