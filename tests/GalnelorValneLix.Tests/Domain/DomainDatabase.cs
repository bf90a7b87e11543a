using System;
using System.IO;
using Galnelor.ValneLix.Domain;
using Xunit;

namespace GalnelorValneLix.Tests.Domain
{
    /// <summary>
    /// A fresh domain database: points |DataDirectory| (in App.config's DomainContainer connection string)
    /// at a new folder and creates the tables there from Galnelor.ValneLix.Domain's Schema.sql. |DataDirectory| is one value
    /// per process, so every test class that uses it joins the collection below and runs alone.
    /// </summary>
    public static class DomainDatabase
    {
        public const string Collection = "Domain database";

        public static void CreateFresh()
        {
            string dir = Path.Combine(Path.GetTempPath(), "valnelix-domain-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppDomain.CurrentDomain.SetData("DataDirectory", dir);
            using (var context = new DomainContainer())
            {
                context.Database.ExecuteSqlCommand(File.ReadAllText(TestPaths.Output("Schema.sql")));
            }
        }
    }

    [CollectionDefinition(DomainDatabase.Collection, DisableParallelization = true)]
    public class DomainDatabaseCollection
    {
    }
}
