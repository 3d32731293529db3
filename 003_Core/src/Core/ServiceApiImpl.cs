/*
 * Implements the service interface on top of OtpServiceImpl: it sets up file logging with startup
 * diagnostics, opens and zips log files, lists profiles, imports a P12 file into a profile's smart
 * card keys, deletes profiles, and changes or unblocks card PINs. InitializeLogging has to run
 * before OpenLogFile or ZipLogFiles, because both read the log file it creates. Each profile
 * operation first casts the IProfileInfo back to ProfileMetadata through GetProfileMetadata. PIN
 * operations then resolve the card reader name from that profile and pass it to PinAdmin.
 */
using CngUtilities;
using Dialogs;
using Logger;
using ServiceApi;
using SmartCardAdmin;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using X509 = System.Security.Cryptography.X509Certificates;

namespace Core;

public sealed class ServiceApiImpl : OtpServiceImpl, IServiceApi, IOtpService
{
    /// <summary>
    /// Null until InitializeLogging runs; OpenLogFile and ZipLogFiles both dereference it.
    /// </summary>
    private LogFile _logFile;

    void IServiceApi.InitializeLogging()
    {
        _logFile = new LogFile(AppGlobals.Current.LogFilePath);
        // From here on, Log calls go to this file, which is why the startup diagnostics below are
        // written after this call.
        Logger.Log.SetLogConsumer(_logFile);
        var version = AppGlobals.Current.Version;
        Log.Info("Windows version " + WindowsBuildInfo.Build);
        Log.Info($"Contoso Smart ID {version.Major}.{version.Minor}.{version.Build}.{version.Revision}");
        // TickCount64 counts milliseconds since boot, so 90000000 formats as 1.01:00:00.
        Log.Debug($"System uptime {TimeSpan.FromMilliseconds(Environment.TickCount64)}");
        Log.Debug($"PID {Environment.ProcessId}");
        Log.Debug("Directory " + Directory.GetCurrentDirectory());
    }

    void IServiceApi.OpenLogFile()
    {
        SystemPrograms.StartFile(_logFile.Path);
    }

    async Task IServiceApi.ZipLogFiles()
    {
        try
        {
            var files = new List<string>(1);
            files.Add(_logFile.Path);
            // Gathers this process's log followed by the connector's logs; paths that don't exist
            // are skipped below.
            files.AddRange(NextVscPdaConnector.Connector.LogFiles());
            var picker = AppGlobals.Dialogs.NewFileSavePicker(PickerLocationId.DocumentsLibrary, "AppLogs");
            picker.FileTypeChoices.Add(Strings.Localized("Zip_file"), new List<string>() { ".zip" });
            var file = await picker.PickSaveFileAsync();
            // The picker returns null when the user cancels, and then nothing is written.
            if (file != null)
            {
                // File.Create truncates any existing file at the chosen path.
                using var zipTarget = File.Create(file.Path);
                using var zip = new ZipArchive(zipTarget, ZipArchiveMode.Update);
                foreach (var logFile in files)
                {
                    try
                    {
                        var fileInfo = new FileInfo(logFile);
                        // Leaves out missing files and files last written more than two days ago,
                        // so a log last written 50 hours ago is not zipped.
                        if (!fileInfo.Exists || DateTime.UtcNow - fileInfo.LastWriteTimeUtc > TimeSpan.FromDays(2))
                            continue;
                        // FileShare.ReadWrite allows opening a log that a writer still holds open,
                        // including this process's own log.
                        using var logStream = File.Open(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        byte[] content = new byte[logStream.Length];
                        logStream.Read(content, 0, (int)logStream.Length);
                        using var entryStream = zip.CreateEntry(Path.GetFileName(logFile)).Open();
                        await entryStream.WriteAsync(content);
                    }
                    catch (Exception e)
                    {
                        // A failure on one file only logs a warning and moves on, so the zip can
                        // hold a subset of the logs.
                        Log.Warn($"Could not zip {logFile}: {e.Message}");
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Failures in the picker or in creating the archive reach here and are shown to the
            // user as well as logged.
            Log.Error($"Could not create log zip file", e);
            AppGlobals.Dialogs.ShowMessageBox($"Could not create log zip file: {e.Message}", Strings.Localized("SadAlert"));
        }
    }

    IEnumerable<IProfileInfo> IServiceApi.Profiles()
    {
        return ProfileStore.All();
    }

    async Task IServiceApi.ImportP12FileToProfile(IProfileInfo target, string p12Path)
    {
        var p12Bytes = File.ReadAllBytes(p12Path);

        // The dialog calls this check with each entered password; a password that can't open the
        // P12 becomes a plain Exception carrying an explanatory message.
        var inputPin = new PinPromptDialog(pwd =>
        {
            try
            {
                // Just load to see that it works, we won't really use this cert
                new X509.X509Certificate2(p12Bytes, pwd.ToSecureString());
                return new PinDialogResult(PinDialogStatus.Ok, null);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                throw new Exception("Could not create certificate from P12 file with provided password");
            }
        }, Strings.Localized("PinPromptDialogImportTitle"));
        var result = await inputPin.ShowAsync();
        // Any result other than Primary is treated as a cancel.
        if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            throw new ServiceApi.UserCancelException();
        }

        // Reloads the certificate with the accepted password to get its thumbprint, and checks it
        // against the profile store before any card access.
        ProfileStore.VerifyNotAssociated(CertificateThumbprint.FromString(new X509.X509Certificate2(p12Bytes, inputPin.Pin.ToSecureString()).Thumbprint));

        // The reader lookup, PIN prompt, key management and import all run inside one
        // PinAdmin.CachePins scope, which is disposed when the block ends.
        using (PinAdmin.CachePins())
        {
            var profile = GetProfileMetadata(target);

            var readerName = await profile.ResolveSmartCardReaderName();

            await PinAdmin.PromptUserForPin(PinAdmin.SmartCardPinId.Default(readerName), Strings.Localized("PinPromptDialogProfileTitle"));

            var km = await profile.ManageKeys();
            await km.ImportP12Anonymous(p12Bytes, inputPin.Pin);
            // The profile is stored only after the import succeeds; an exception in any earlier
            // step leaves the store untouched.
            ProfileStore.Store(profile);
        }
    }

    Task IServiceApi.DeleteProfile(IProfileInfo profile)
    {
        return ProfileStore.RemoveAll(GetProfileMetadata(profile));
    }

    async Task<bool> IServiceApi.ChangePin(IProfileInfo profile)
    {
        var readerName = await GetProfileMetadata(profile).ResolveSmartCardReaderName();
        return await PinAdmin.ChangePin(readerName);
    }

    async Task<bool> IServiceApi.UnblockPin(IProfileInfo profile)
    {
        var readerName = await GetProfileMetadata(profile).ResolveSmartCardReaderName();
        return await PinAdmin.UnblockPin(readerName);
    }

    private static ProfileMetadata GetProfileMetadata(IProfileInfo profile)
    {
        // Only ProfileMetadata instances pass; any other IProfileInfo, or null, throws
        // InvalidOperationException.
        return profile as ProfileMetadata ?? throw new InvalidOperationException("Bad profile type");
    }
}
