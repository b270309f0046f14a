/*
 * Migrations configuration for PluginDbContext with automatic migrations on, so model changes
 * apply without explicit migration classes.
 */
using Resto.Front.Api.ECRXConnectGE.Service.Storages;
using System.Data.Entity.Migrations;

namespace Resto.Front.Api.ECRXConnectGE.Migrations;

internal sealed class Configuration : DbMigrationsConfiguration<PluginDbContext>
{
    public Configuration()
    {
        AutomaticMigrationsEnabled = true;
    }
}
