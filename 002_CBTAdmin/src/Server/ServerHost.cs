/*
 * Runs the admin application's embedded ASP.NET Core server inside the desktop process, serving
 * controllers and the ExamHub SignalR hub on the given URL backed by a PostgreSQL database.
 * StartAsync builds a generic host whose web part takes its services from ConfigureServices and
 * its request pipeline from ConfigureApp, then starts it in the background. StopAsync stops and
 * disposes that host and clears the reference, which is the only state IsRunning reads.
 */
using CBT.Admin.Server.Hubs;
using CBT.Admin.Server.Services;
using CBT.Data;
using CBT.Data.UnitOfWork;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Threading.Tasks;

namespace CBT.Admin.Server
{
    public class ServerHost
    {
        /// <summary>
        /// Null until StartAsync builds the host and again after StopAsync finishes.
        /// </summary>
        private IHost? _host;
        private readonly string _serverUrl;
        private readonly string _connectionString;

        public ServerHost(string serverUrl, string connectionString)
        {
            _serverUrl = serverUrl;
            _connectionString = connectionString;
        }

        public async Task StartAsync()
        {
            var builder = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseUrls(_serverUrl);
                    webBuilder.ConfigureServices(ConfigureServices);
                    webBuilder.Configure(ConfigureApp);
                })
                .ConfigureLogging(logging =>
                {
                    // Removes the providers added by CreateDefaultBuilder, so log events go only
                    // to console, debug output and Serilog.
                    logging.ClearProviders();
                    logging.AddConsole();
                    logging.AddDebug();
                    logging.AddSerilog(); // Forward to Serilog
                });

            _host = builder.Build();
            // Returns once the host and its web server have started; requests are then served in
            // the background until StopAsync.
            await _host.StartAsync();
        }

        public async Task StopAsync()
        {
            if (_host != null)
            {
                await _host.StopAsync();
                _host.Dispose();
                // Clearing the reference makes IsRunning false and lets a later StartAsync build a
                // fresh host.
                _host = null;
            }
        }

        /// <summary>
        /// The DbContext and the unit of work are both scoped, so within one request or hub
        /// invocation the UnitOfWork wraps the same CbtDbContext instance that any service
        /// resolving it directly receives.
        /// </summary>
        private void ConfigureServices(IServiceCollection services)
    {
        // Database
        services.AddDbContext<CbtDbContext>(options =>
            options.UseNpgsql(_connectionString),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        // Unit of Work (without limit enforcement - Admin can always save changes)
        services.AddScoped<IUnitOfWork>(sp => new UnitOfWork(
            sp.GetRequiredService<CbtDbContext>()
        ));

        // Services
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<IExamService, ExamService>();
        services.AddScoped<IDeviceService, DeviceService>();

        // SignalR
        services.AddSingleton<DeviceConnectionManager>();
        // 1024 * 1024 = 1,048,576 bytes is the largest single message a client may send to the
        // hub.
        services.AddSignalR(options => options.MaximumReceiveMessageSize = 1024 * 1024); // webcam frames (640x480 JPEG)

        // Controllers
        services.AddControllers();

        // CORS
        services.AddCors(options =>
        {
            options.AddDefaultPolicy(builder =>
            {
                builder.AllowAnyOrigin()
                       .AllowAnyMethod()
                       .AllowAnyHeader();
            });
        });
    }

        private void ConfigureApp(IApplicationBuilder app)
        {
            // UseCors has to sit between UseRouting and UseEndpoints so the default policy applies
            // to the mapped controllers and the hub.
            app.UseRouting();

            app.UseCors();
            
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                // Hub clients connect at /examhub on the same base URL as the controllers.
                endpoints.MapHub<ExamHub>("/examhub");
            });
        }

        public bool IsRunning => _host != null;
    }
}
