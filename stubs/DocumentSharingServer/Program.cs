// Stand-in for the document-sharing web service, which cannot be had here: an in-memory ASP.NET Core
// service that serves the routes DocumentSharingClient builds.
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DocumentSharingServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args).WaitForShutdown();
        }

        /// <summary>
        /// Starts the service on the address given with --urls, with the starting data of the JSON
        /// file given with --data.
        /// </summary>
        public static WebApplication Start(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var data = JsonSerializer.Deserialize<ServiceData>(File.ReadAllText(app.Configuration["data"]), JsonSerializerOptions.Web);
            new DocumentSharingService(data).Map(app);
            app.Start();
            return app;
        }
    }
}
