/*
 * Runs as a Windows service whose scheduler and pipe control workers share one configuration
 * provider and one job runner.
 */
using Fenrezo.VaultGuard.Service;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "FenrezoVaultGuard");
builder.Services.AddSingleton<ConfigProvider>();
builder.Services.AddSingleton<JobRunner>();
builder.Services.AddHostedService<SchedulerWorker>();
builder.Services.AddHostedService<PipeServerWorker>();
builder.Build().Run();
