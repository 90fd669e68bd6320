/*
 * Loads, validates and saves client options as JSON in "options.config" under the local content
 * directory. The constructor first snapshots the processor's current options as defaults and then
 * applies the stored file. An empty, unreadable or too old file falls back to those defaults, and
 * first-run graphics detection runs last. Save writes only the persistent options through
 * AtomicFile.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Client
{
    public class OptionsStorage
    {
        /// <summary>
        /// Snapshot taken before any file is applied; GetDefaultOptions hands out this same blob.
        /// </summary>
        private readonly Blob _optionsDefault;
        private readonly string _settingsPath;

        public OptionsStorage()
        {
            _optionsDefault = ClientContext.OptionProcessor.GetAllOptions();
            _settingsPath = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, "options.config");

            try
            {
                // Read failures propagate to the catch below, while parse failures are logged
                // inside Load and leave the blob for IsValid to judge.
                Blob config = Load();
                if (IsValid(config))
                {
                    ClientContext.OptionProcessor.ProcessOptions(config);
                }
                else
                {
                    Logger.WriteLine("Settings file not valid. Falling back to defaults.");
                    ClientContext.OptionProcessor.ProcessOptions(_optionsDefault);
                }
                Blob.Deallocate(ref config);
            }
            catch (Exception e)
            {
                Logger.LogException("Failed to load options during startup. Falling back to defaults.", e);
                ClientContext.OptionProcessor.ProcessOptions(_optionsDefault);
            }

            ClientContext.OptionProcessor.FirstRunAutoDetectGraphicsSettings();
        }

        /// <summary>
        /// The JSON is written to memory and rewound to the start before AtomicFile writes it;
        /// errors are logged, not thrown.
        /// </summary>
        public void Save()
        {
            try
            {
                Blob config = BlobAllocator.Blob(true);

                ClientContext.OptionProcessor.GetPersistentOptions(config);
                using (MemoryStream writeStream = new MemoryStream())
                {
                    config.SaveJsonStream(writeStream);
                    writeStream.Seek(0L, SeekOrigin.Begin);
                    AtomicFile.WriteStream(_settingsPath, writeStream);
                }

                Blob.Deallocate(ref config);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// An empty file leaves the blob empty, which IsValid then rejects.
        /// </summary>
        private Blob Load()
        {
            Blob config = BlobAllocator.Blob(true);

            using (MemoryStream readStream = AtomicFile.ReadStream(_settingsPath, false))
            {
                try
                {
                    if (readStream.Length > 0L)
                        config.LoadJsonStream(readStream);
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }

            return config;
        }

        /// <summary>
        /// A non-empty file is rejected only when it has no "version" entry, was last written
        /// before OptionsResetDate, and is more than OptionsMinDifferenceForReset days old; files
        /// with a version are always accepted.
        /// </summary>
        public bool IsValid(Blob config)
        {
            if (config.IsEmpty())
            {
                Logger.WriteLine("Settings file was empty.");
                return false;
            }

            if (!config.Contains("version"))
            {
                DateTime fileDate = GetFileDate();
                if (fileDate < Constants.OptionsResetDate
                    && (DateTime.Now - fileDate).Days > Constants.OptionsMinDifferenceForReset)
                {
                    Logger.WriteLine("Settings file was too old. Last edited at: " + fileDate);
                    return false;
                }
            }

            return true;
        }

       /// <summary>
       /// Returns DateTime.MinValue when the file is absent, so an unversioned config counts as
       /// dated before any reset date.
       /// </summary>
       public DateTime GetFileDate()
       {
           return PathFacade.FileExists(_settingsPath) ? File.GetLastWriteTimeUtc(_settingsPath) : DateTime.MinValue;
       }

       public Blob GetDefaultOptions()
       {
           return _optionsDefault;
       }
    }
}
