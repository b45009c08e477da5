/*
 * Registers the package's settings, services and notification handlers with Umbraco's dependency
 * injection while the application composes. Five settings types are each bound to the
 * configuration section named by their ConfigurationKey. Helper services are added next, and two
 * handlers are attached: one for media saving and one for application starting.
 */
using Application.Common.Models.Configuration;
using Application.Common.Services;
using Application.Common.Umbraco.Migrations;
using Application.Common.Umbraco.Models.Configuration;
using Application.Common.Umbraco.NotificationHandlers;
using Application.Common.Umbraco.Services;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Notifications;

namespace Application.Common.Umbraco.Composing;

/// <summary>
///     Contains methods that are used when registering services on application start.
/// </summary>
public class PackageComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        builder.Services.Configure<ImageProcessorSettings>(builder.Config.GetSection(ImageProcessorSettings.ConfigurationKey));
        builder.Services.Configure<MailSettings>(builder.Config.GetSection(MailSettings.ConfigurationKey));
        builder.Services.Configure<EncryptionSettings>(builder.Config.GetSection(EncryptionSettings.ConfigurationKey));
        builder.Services.Configure<CacheSettings>(builder.Config.GetSection(CacheSettings.ConfigurationKey));
        builder.Services.Configure<MailChimpSettings>(builder.Config.GetSection(MailChimpSettings.ConfigurationKey));

        // Singletons are created once and shared by every consumer, while the transient services
        // below get a new instance on each resolution.
        builder.Services.AddSingleton<EncryptionService>();
        builder.Services.AddSingleton<FileHelperService>();
        builder.Services.AddSingleton<MemberHelperService>();
        builder.Services.AddSingleton<AppHelperService>();
        builder.Services.AddSingleton<UmbracoHelperService>();
        builder.Services.AddTransient<CacheService>();
        builder.Services.AddTransient<EmailService>();

        // Notifications
        builder.AddNotificationHandler<MediaSavingNotification, OptimizeUploadedMediaHandler>();
        // EmailLogDbMigration runs as a handler of the starting notification, so it runs on every
        // application start.
        builder.AddNotificationHandler<UmbracoApplicationStartingNotification, EmailLogDbMigration>();
    }
}
