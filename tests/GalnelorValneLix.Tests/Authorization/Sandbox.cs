using System;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;
using Xunit;

namespace GalnelorValneLix.Tests.Authorization
{
    /// <summary>
    /// A fresh authorization store and domain database in a temp folder, and an app domain configured by the
    /// web app's own Web.config (its |DataDirectory| is that folder) in which a test body runs. Bodies capture
    /// nothing (their delegates cross into the domain) and return what the test asserts on. Mono does not
    /// make or unload app domains safely in parallel: the test classes that use one join the collection below.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public const string Collection = "Authorization sandbox";
        public static readonly SqlAzManSID UserSid = Sid("S-1-5-21-7-7-7-1001"), StaffSid = Sid("S-1-5-21-7-7-7-513"), NobodySid = Sid("S-1-5-21-7-7-7-1002");
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "valnelix-authz-" + Guid.NewGuid().ToString("N"));
        private readonly AppDomain _domain;
        private readonly Runner _runner;

        public Sandbox()
        {
            Directory.CreateDirectory(_dir);
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(TestPaths.Root, "Galnelor.ValneLix", "Web.config")
            };
            _domain = AppDomain.CreateDomain(_dir, null, setup);
            _domain.SetData("DataDirectory", _dir);
            _runner = (Runner)_domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
            Run(CreateStores);
        }

        private static SqlAzManSID Sid(string value)
        {
            return new SqlAzManSID(new SecurityIdentifier(value));
        }

        /// <summary>The store and application Web.config names, the accounts of this user (in a directory group) and "nobody", and the domain schema.</summary>
        private static bool CreateStores()
        {
            using (IAzManStorage storage = Storage())
            {
                storage.CreateStore("AlvotoStore", "").CreateApplication("AlvotoApplication", "");
                storage.MapAccount(Environment.UserName, UserSid, StaffSid);
                storage.MapAccount("nobody", NobodySid);
            }
            using (var connection = new SQLiteConnection(ConfigurationManager.ConnectionStrings["DomainContainer"].ConnectionString))
            using (var command = new SQLiteCommand(File.ReadAllText(TestPaths.Output("Schema.sql")), connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            return true;
        }

        /// <summary>The application of the store, opened for setup outside the authorization module.</summary>
        public static IAzManApplication Application(IAzManStorage storage)
        {
            return storage.GetStore("AlvotoStore").GetApplication("AlvotoApplication");
        }

        public static IAzManStorage Storage()
        {
            return new SqlAzManStorage(ConfigurationManager.ConnectionStrings["ValneLixAzmanConnectionString"].ConnectionString);
        }

        public T Run<T>(Func<T> body)
        {
            return (T)_runner.Run(body);
        }

        public void Dispose()
        {
            // The domain is left to the end of the process: unloading one under Mono 6.8 at times brings the
            // runtime down (assertion in class.c) while its cache timers and SQLite handles wind down.
            Directory.Delete(_dir, true);
        }

        private class Runner : MarshalByRefObject
        {
            public object Run(Delegate body)
            {
                try
                {
                    return body.DynamicInvoke();
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
        }
    }

    [CollectionDefinition(Sandbox.Collection, DisableParallelization = true)]
    public class SandboxCollection
    {
    }
}
