/*
 * Defines nested record types inside App that hold decoded HTTP JSON replies from an
 * app-registration and app-settings service. Most of them are positional records that
 * System.Text.Json fills through their constructors. JsonPropertyName maps snake_case keys onto
 * PascalCase members. The settings reply nests the license-module flags as a child record.
 * StartupUpdateHistoryItem only gains a hand-written Deconstruct here.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using MessageBox = System.Windows.MessageBox;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace DalraRa
{
    public partial class App : WpfApplication
    {
        private sealed partial record StartupUpdateHistoryItem
        {
            /// <summary>
            /// Lets callers unpack an item positionally, as in var (id, platform, ...) = item, into
            /// 17 values. The out parameters fix the tuple order, so reordering or inserting one
            /// silently shifts every positional caller.
            /// </summary>
            public void Deconstruct(
                out int Id,
                out string Platform,
                out string? InstallLine,
                out string AppVersion,
                out int? VersionCode,
                out string UpdateType,
                out string? Title,
                out string? Content,
                out string? DownloadUrl,
                out bool ForceUpdate,
                out string Sitecode,
                out string? RolloutMode,
                out int? RolloutPercent,
                out bool IsPublished,
                out string? PublishedAt,
                out string CreatedAt,
                out string UpdatedAt)
            {
                // Each out value is copied from the matching property on this instance, one to
                // one.
                Id = this.Id;
                Platform = this.Platform;
                InstallLine = this.InstallLine;
                AppVersion = this.AppVersion;
                VersionCode = this.VersionCode;
                UpdateType = this.UpdateType;
                Title = this.Title;
                Content = this.Content;
                DownloadUrl = this.DownloadUrl;
                ForceUpdate = this.ForceUpdate;
                Sitecode = this.Sitecode;
                RolloutMode = this.RolloutMode;
                RolloutPercent = this.RolloutPercent;
                IsPublished = this.IsPublished;
                PublishedAt = this.PublishedAt;
                CreatedAt = this.CreatedAt;
                UpdatedAt = this.UpdatedAt;
            }
        }

        /// <summary>
        /// Lets a caller tell a not-found reply apart from other failures through IsNotFound.
        /// ErrorMessage holds any other failure. Payload is nullable so a failed fetch can return
        /// no decoded body.
        /// </summary>
        private sealed record AppSettingsFetchResult(
            AppSettingsApiResponse? Payload,
            bool IsNotFound,
            string ErrorMessage);

        /// <summary>
        /// The property: target puts JsonPropertyName on the generated property, where the
        /// serializer reads it. Members without it, such as Result, Created and Message, are
        /// matched by their own names. Missing bools, such as IsDeveloperDevice, bind as false.
        /// </summary>
        private sealed record AppRegisterApiResponse(
            string? Result,
            bool Created,
            string? Sitecode,
            [property: JsonPropertyName("web_mode")]
            string? WebMode,
            [property: JsonPropertyName("is_developer_device")]
            bool IsDeveloperDevice,
            string? Message);

        /// <summary>
        /// ConfigVersion is a non-nullable int, so an absent config_version key deserializes as 0.
        /// The nested records (App, LicenseModules, MesMappings, ZServer, ZDoc) are nullable, so
        /// sections absent from the reply stay null.
        /// </summary>
        private sealed record AppSettingsApiResponse(
            string? Result,
            [property: JsonPropertyName("config_version")]
            int ConfigVersion,
            [property: JsonPropertyName("updated_at")]
            string UpdatedAt,
            [property: JsonPropertyName("resolved_by")]
            string ResolvedBy,
            AppSettingsAppPayload? App,
            [property: JsonPropertyName("license_key")]
            string? LicenseKey,
            [property: JsonPropertyName("license_modules")]
            LicenseModulesPayload? LicenseModules,
            [property: JsonPropertyName("mes_mappings")]
            AppSettingsMesMappingPayload[]? MesMappings,
            [property: JsonPropertyName("zserver")]
            AppSettingsZServerPayload? ZServer,
            [property: JsonPropertyName("zdoc")]
            AppSettingsZDocPayload? ZDoc);

        /// <summary>
        /// Each flag defaults to false when its key is absent. Note that the JSON key zmessages
        /// binds to the singular ZMessage member, so renaming either side breaks the mapping.
        /// </summary>
        private sealed record LicenseModulesPayload(
            [property: JsonPropertyName("zdocs")]
            bool ZDocs,
            [property: JsonPropertyName("zvision")]
            bool ZVision,
            [property: JsonPropertyName("zmessages")]
            bool ZMessage,
            [property: JsonPropertyName("zview")]
            bool ZView);

        private sealed partial record AppSettingsZServerPayload(
            [property: JsonPropertyName("id")]
            int? Id,
            [property: JsonPropertyName("sitecode")]
            string? Sitecode,
            [property: JsonPropertyName("name")]
            string? Name,
            [property: JsonPropertyName("base_url")]
            string? BaseUrl,
            [property: JsonPropertyName("internal_base_url")]
            string? InternalBaseUrl,
            [property: JsonPropertyName("is_default")]
            bool IsDefault,
            [property: JsonPropertyName("capabilities")]
            AppSettingsZServerCapabilitiesPayload? Capabilities);
    }
}
