/*
 * Keeps a single license file in machine-wide isolated storage tied to this assembly's location,
 * wrapping each access in a Polly retry policy. Reads return an in-memory copy, and writes replace
 * the file.
 */
namespace Quanedex.Common.License
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Security.Policy;

    using Quanedex.LicenseInformation;

    using Polly;

    /// <summary>
    /// Default license data store on Microsoft Windows.
    /// </summary>
    public class DefaultLicenseDataStore : ILicenseDataStore
    {
        private const string LicenseFileName = "license.txt";
        /// <summary>
        /// Retries any exception three times with one-second pauses, so there are up to four
        /// attempts.
        /// </summary>
        private static readonly Policy _storagePolicy = Policy.Handle<Exception>().WaitAndRetry(3, _ => TimeSpan.FromSeconds(1));
        /// <summary>
        /// Retries only IOException, three times; Polly numbers retries from 1, so the waits are 2,
        /// 3 and 4 seconds.
        /// </summary>
        private static readonly Policy _filePolicy = Policy.Handle<IOException>().WaitAndRetry(3, retryCount => TimeSpan.FromSeconds(retryCount + 1));

        /// <inheritdoc />
        public bool FileExists()
        {
            try
            {
                return _storagePolicy.Execute(() =>
                {
                    using (var store = GetStore())
                    {
                        return store.FileExists(LicenseFileName);
                    }
                });
            }
            catch
            {
                // Any failure still left after the retries reports the file as absent.
                return false;
            }
        }

        /// <inheritdoc />
        public Stream OpenRead()
        {
            return _filePolicy.Execute(() =>
            {
                using (var store = GetStore())
                {
                    if (!store.FileExists(LicenseFileName))
                    {
                        return null;
                    }

                    using (var stream = store.OpenFile(LicenseFileName, FileMode.Open))
                    {
                        // Copied into memory so the file and store can be disposed before
                        // returning; Position is reset so the caller reads from the start.
                        var memory = new MemoryStream();
                        stream.CopyTo(memory);
                        memory.Position = 0;
                        return memory;
                    }
                }
            });
        }

        /// <inheritdoc />
        public void Write(Stream input)
        {
            _filePolicy.Execute(() =>
            {
                using (var store = GetStore())
                {
                    // FileMode.Create truncates an existing license file before copying from
                    // input's current position.
                    using (var output = store.OpenFile(LicenseFileName, FileMode.Create))
                    {
                        input.CopyTo(output);
                    }
                }
            });
        }

        private static IsolatedStorageFile GetStore()
        {
            var url = new Url(typeof(DefaultLicenseDataStore).Assembly.CodeBase);
            // Machine scope shares the store across users; the URL built from the assembly's
            // CodeBase serves as the assembly evidence.
            return IsolatedStorageFile.GetStore(IsolatedStorageScope.Assembly | IsolatedStorageScope.Machine, null, url);
        }
    }
}
