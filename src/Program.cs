/*
 * Builds and runs the trigger engine host. Main takes appsettings and args, registers every
 * service through ConfigureServices, adds the NSQ worker, and blocks until the host stops. The
 * database connection string is normalised once and shared by both Entity Framework and the
 * classes that read configuration. Most services are scoped, so each DI scope the worker creates
 * per message gets its own instances. The NSQ publishers are singletons shared by all messages.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using TELMEVO.ModuleTriggerEngine.Data;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Publishing;
using TELMEVO.ModuleTriggerEngine.Publishing.Interfaces;
using TELMEVO.ModuleTriggerEngine.Repositories;
using TELMEVO.ModuleTriggerEngine.Repositories.Interfaces;
using TELMEVO.ModuleTriggerEngine.Routing;
using TELMEVO.ModuleTriggerEngine.Routing.Interfaces;
using TELMEVO.ModuleTriggerEngine.Services;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using TELMEVO.ModuleTriggerEngine.Worker;

namespace TELMEVO.ModuleTriggerEngine
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // appsettings.json is read from next to the built program, wherever it is started from.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            // Registered before the worker so that everything the worker resolves already exists
            // when the container is built.
            ConfigureServices(builder.Services, builder.Configuration);
            builder.Services.AddHostedService<TriggerEventWorker>();
            // RunAsync returns only when the host shuts down.
            await builder.Build().RunAsync();
        }

        /// <summary>Every registration of the engine; tests build the same container from it.</summary>
        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Written back because most classes read the connection string from IConfiguration themselves.
            var connectionString = ConnectionStringHelper.EnsureUtf8CharacterSet(
                configuration.GetConnectionString("DBConnection") ?? string.Empty);
            // This line writes the normalised string back into configuration.
            configuration["ConnectionStrings:DBConnection"] = connectionString;

            // Registers the same configuration instance that was just modified, so readers see the
            // normalised string.
            services.AddSingleton(configuration);
            // Sets the global Serilog logger as a side effect, so every call of ConfigureServices
            // replaces it.
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            services.AddSingleton(Log.Logger);
            // Binds the "NSQ" section to NsqOptions. Keys missing from it keep the defaults on
            // NsqOptions.
            services.Configure<NsqOptions>(configuration.GetSection("NSQ"));
            // The server version is given explicitly, so Pomelo does not query the server to
            // detect it.
            services.AddDbContext<DatabaseContext>(options =>
                options.UseMySql(connectionString, new MariaDbServerVersion(new Version(10, 11))));

            // Scoped: one instance per DI scope, and the worker opens a new scope per message.
            services.AddScoped<ITriggerConfigRepository, TriggerConfigRepository>();
            services.AddScoped<ITriggerExecutionLogRepository, TriggerExecutionLogRepository>();
            services.AddScoped<ILinkedRecordRepository, LinkedRecordRepository>();
            services.AddScoped<ITriggerRouter, TriggerRouter>();
            services.AddScoped<ITriggerEvaluationService, TriggerEvaluationService>();
            services.AddScoped<IStatusUpdateActionExecutor, StatusUpdateActionExecutor>();
            services.AddScoped<ITargetStatusUpdater, TargetStatusUpdater>();
            // Typed HttpClient registrations: each instance gets an HttpClient from the factory.
            services.AddHttpClient<ITriggerCallbackService, TriggerCallbackService>();
            services.AddHttpClient<IWorkflowHelper, WorkflowHelper>();
            services.AddScoped<IValidationHelper, ValidationHelper>();
            services.AddScoped<ICheckMappingHelper, CheckMappingHelper>();
            services.AddScoped<IDboMappingHelper, DboMappingHelper>();
            services.AddScoped<IInitialNotificationContextHelper, InitialNotificationContextHelper>();
            services.AddScoped<IInitialNotificationSender, InitialNotificationSender>();
            // The publishers hold an NSQ producer connection each.
            services.AddSingleton<IInitialNotificationPublisher, InitialNotificationPublisher>();
            services.AddSingleton<INsqDlqPublisher, NsqDlqPublisher>();

            // TriggerRouter picks the one whose CanHandle accepts the target module.
            services.AddScoped<ITargetRecordCreationService, ActionTrackersTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, BreakdownMaintenanceTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, FirTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, InspectionV2TargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, InvestigationTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, LastMinuteRiskAssessmentTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, LotoDevicesTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, LotoExecutionTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, PreStartupSafetyReviewTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, QualityManagementTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, SafetyAlertsTargetCreationService>();
            services.AddScoped<ITargetRecordCreationService, VisitorUserCreationService>();
            services.AddScoped<ITargetRecordCreationService, WorkPermitV2TargetCreationService>();
        }
    }
}
