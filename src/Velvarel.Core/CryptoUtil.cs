using System;
using System.IO;
using System.Reflection;
using Velvarel.Core.FS;
using System.Security.Cryptography;
using log4net;
using System.Diagnostics;

namespace Velvarel.Core
{
    /// <summary>
    /// Contains crypto related utility methods and constants.  Mostly for wrapping specific crypto
    /// implementations so they can be efficiently used for both large and small buffers.
    /// </summary>
    public class CryptoUtil
    {
        private enum CryptoStatus : byte { Unknown, CryptoAvailable, CryptoNotAvailable }

        /// <summary>
        /// Lengths are in bytes: 20 bytes is 160 bits and 32 bytes is 256 bits.
        /// </summary>
        public const int SHA1ChecksumLength = 20;
        public const int SHA256ChecksumLength = 32;
        public const int RijndaelKeyLength = 32;
        /// <summary>
        /// Sizes of 4096 and above take the large-buffer implementation, so 4095 uses managed code
        /// and 4096 may use the kernel.
        /// </summary>
        public const int LargeBufferMinimum = 4096; // Pages in the Kernel

        static readonly ILog log;
        static readonly CryptoStatus cryptoStatus;
        static readonly Type MD5Provider;
        static readonly Type SHA1Provider;
        static readonly Type SHA256Provider;
        static readonly Type RijndaelProvider;
        /// <summary>
        /// Not readonly because GetCryptoType sets it. The Crimson version is logged once, for the
        /// first kernel provider that loads.
        /// </summary>
        static bool loggedCrimsonVersion = false;

        static CryptoUtil()
        {
            log = LogManager.GetLogger(typeof(CryptoUtil));

            // This probe must run before the GetCryptoType calls below, because they read
            // cryptoStatus. Off Mono, cryptoStatus stays Unknown and no kernel provider is tried.
            if (MonoUtil.IsRunningOnMono)
            {
                // This check is necessary until there is a more direct way to determine whether Mono is loading the Crimson (kernel) crypto implementation
                // Mono will silently revert to managed crypto if the Kernel version does not do what is expected.
                try
                {
                    // The handle is opened for write only to prove the device is accessible, and
                    // is closed at once. Any non-fatal failure marks kernel crypto unavailable.
                    using (FS.File.Open("/dev/crypto", FS.FileMode.Open, FS.FileAccess.Write, FS.FileShare.ReadWrite))
                    {
                    }

                    cryptoStatus = CryptoStatus.CryptoAvailable;
                    log.Info("Kernel crypto is available");
                }
                catch (Exception ex)
                {
                    // A fatal exception rethrown here escapes the static constructor, and
                    // CryptoUtil then fails type initialization on every use.
                    if (ExceptionUtil.IsFatal(ex))
                        throw;

                    cryptoStatus = CryptoStatus.CryptoNotAvailable;
                    log.WarnFormat("Kernel crypto is not usable: {0}", ex.Message);
                    log.Debug(ex);
                }
            }

            // Find the fastest implemenation for MD5, SHA1, SHA256 and Rijdael
            MD5Provider = GetCryptoType("MD5");
            SHA1Provider = GetCryptoType("SHA1");
            SHA256Provider = GetCryptoType("SHA256");
            RijndaelProvider = GetCryptoType("Rijndael");
        }

        /// <summary>
        /// Creates an MD5 object for small buffers.
        /// </summary>
        /// <returns>The MD5 instance.</returns>
        public static MD5 CreateMD5ForSmallBuffers()
        {
            // The small-buffer path always uses the default MD5, never the provider chosen at
            // startup.
            return MD5.Create();
        }

        /// <summary>
        /// Creates an MD5 object for large buffers.  Uses the Kernel implementation if available.
        /// </summary>
        /// <returns>The MD5 instance.</returns>
        public static MD5 CreateMD5ForLargeBuffers()
        {
            return (MD5)Activator.CreateInstance(MD5Provider);
        }

        /// <summary>
        /// Creates an MD5 object.
        /// </summary>
        /// <param name="size">The averge size of the buffers.</param>
        /// <returns>The MD5 instance.</returns>
        public static MD5 CreateMD5(long size)
        {
            return size < LargeBufferMinimum ? CreateMD5ForSmallBuffers() : CreateMD5ForLargeBuffers();
        }

        /// <summary>
        /// Creates an SHA1 object for small buffers.
        /// </summary>
        /// <returns>The SHA1 instance.</returns>
        public static SHA1 CreateSHA1ForSmallBuffers()
        {
            return new SHA1Managed();
        }

        /// <summary>
        /// Creates an SHA1 object for large buffers.  Uses the Kernel implementation if available.
        /// </summary>
        /// <returns>The SHA1 instance.</returns>
        public static SHA1 CreateSHA1ForLargeBuffers()
        {
            return (SHA1)Activator.CreateInstance(SHA1Provider);
        }

        /// <summary>
        /// Creates an SHA1 object.
        /// </summary>
        /// <param name="size">The averge size of the buffers.</param>
        /// <returns>The SHA1 instance.</returns>
        public static SHA1 CreateSHA1(ulong size)
        {
            return size < LargeBufferMinimum ? CreateSHA1ForSmallBuffers() : CreateSHA1ForLargeBuffers();
        }

        /// <summary>
        /// Creates an SHA1 object.
        /// </summary>
        /// <param name="size">The averge size of the buffers.</param>
        /// <returns>The SHA1 instance.</returns>
        public static SHA1 CreateSHA1(long size)
        {
            // Casting to ulong sends a negative size to the large-buffer path (-1 becomes
            // 18446744073709551615). The MD5, SHA256 and Rijndael overloads take long, so they
            // send a negative size to the small-buffer path.
            return CreateSHA1((ulong)size);
        }

        /// <summary>
        /// Creates an SHA256 object for small buffers.
        /// </summary>
        /// <returns>The SHA256 instance.</returns>
        public static SHA256 CreateSHA256ForSmallBuffers()
        {
            return new SHA256Managed();
        }

        /// <summary>
        /// Creates an SHA256 object for large buffers.  Uses the Kernel implementation if available.
        /// </summary>
        /// <returns>The SHA256 instance.</returns>
        public static SHA256 CreateSHA256ForLargeBuffers()
        {
            return (SHA256)Activator.CreateInstance(SHA256Provider);
        }

        /// <summary>
        /// Creates an SHA256 object.
        /// </summary>
        /// <param name="size">The averge size of the buffers.</param>
        /// <returns>The SHA256 instance.</returns>
        public static SHA256 CreateSHA256(long size)
        {
            return size < LargeBufferMinimum ? CreateSHA256ForSmallBuffers() : CreateSHA256ForLargeBuffers();
        }

        /// <summary>
        /// Creates a Rijndael object for small buffers.
        /// </summary>
        /// <returns>The Rijndael instance.</returns>
        public static SymmetricAlgorithm CreateRijndaelForSmallBuffers()
        {
            return new RijndaelManaged();
        }

        /// <summary>
        /// Creates a Rijndael object for large buffers.  Uses the Kernel implementation if available.
        /// </summary>
        /// <returns>The Rijndael instance.</returns>
        public static SymmetricAlgorithm CreateRijndaelForLargeBuffers()
        {
            return (SymmetricAlgorithm)Activator.CreateInstance(RijndaelProvider);
        }

        /// <summary>
        /// Creates a Rijndael object.
        /// </summary>
        /// <param name="size">The averge size of the buffers.</param>
        /// <returns>The Rijndael instance.</returns>
        public static SymmetricAlgorithm CreateRijndael(long size)
        {
            return size < LargeBufferMinimum ? CreateRijndaelForSmallBuffers() : CreateRijndaelForLargeBuffers();
        }

        /// <summary>
        /// Calculates the checksum of the specified buffer using SHA1.
        /// </summary>
        /// <param name="data">The buffer.</param>
        /// <returns>The checksum of the buffer.</returns>
        public static byte[] GetChecksumSHA1(byte[] data)
        {
            // A null buffer throws here on LongLength.
            using (var sha = CreateSHA1(data.LongLength))
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// Calculates the checksum of the specified data with a preset size using SHA1.
        /// </summary>
        /// <param name="stream">The stream to use to read data.</param>
        /// <param name="size">The size of the data.</param>
        /// <returns>The checksum of the data.</returns>
        public static byte[] GetChecksumSHA1(Stream stream, long size)
        {
            // The size only selects the implementation. The hash still covers the stream from its
            // current position to its end.
            using (var sha = CreateSHA1(size))
            {
                return sha.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Calculates the checksum of the specified file using SHA1.
        /// </summary>
        /// <param name="filename">The file to open that contains the data.</param>
        /// <returns>The checksum of the data.</returns>
        public static byte[] FileChecksumSHA1(string filename)
        {
            // The file length picks the implementation before the whole file is hashed.
            using (var stream = FS.File.OpenRead(filename))
            using (var sha = CreateSHA1(stream.Length))
            {
                return sha.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Calculates the checksum of the specified buffer using SHA256.
        /// </summary>
        /// <param name="data">The buffer.</param>
        /// <returns>The checksum of the buffer.</returns>
        public static byte[] GetChecksumSHA256(byte[] data)
        {
            using (var sha = CreateSHA256(data.LongLength))
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// Calculates the checksum of the specified data with a preset size using SHA256.
        /// </summary>
        /// <param name="stream">The stream to use to read data.</param>
        /// <param name="size">The size of the data.</param>
        /// <returns>The checksum of the data.</returns>
        public static byte[] GetChecksumSHA256(Stream stream, long size)
        {
            using (var sha = CreateSHA256(size))
            {
                return sha.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Calculates the checksum of the specified file using SHA256.
        /// </summary>
        /// <param name="filename">The file to open that contains the data.</param>
        /// <returns>The checksum of the data.</returns>
        public static byte[] FileChecksumSHA256(string filename)
        {
            using (var stream = FS.File.OpenRead(filename))
            using (var sha = CreateSHA256(stream.Length))
            {
                return sha.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Returns a kernel type only on Mono on Linux when the device probe succeeded and the
        /// self-test passed. Otherwise it returns the default managed or platform type.
        /// </summary>
        static Type GetCryptoType(string name)
        {
            if (MonoUtil.IsRunningOnMono)
            {
                if (MonoUtil.OS == OS.Linux)
                {
                    if (cryptoStatus == CryptoStatus.CryptoAvailable)
                    {
                        string cryptoProvider = string.Format("Crimson.Security.Cryptography.{0}Kernel, Crimson.CryptoDev", name);
                        IDisposable crypto = null;
                        try
                        {
                            // A null result means the provider name did not resolve. That is
                            // logged below and falls back to managed code.
                            crypto = (IDisposable)CryptoConfig.CreateFromName(cryptoProvider);
                            if (crypto != null)
                            {
                                if (!loggedCrimsonVersion)
                                {
                                    // Figure out what version of Crimson is being used
                                    string location = crypto.GetType().Assembly.Location;
                                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(location);
                                    log.InfoFormat("Kernel crypto provided by {0} ({1})", location, fvi.ProductVersion);
                                    log.Debug(fvi);
                                    loggedCrimsonVersion = true;
                                }

                                // Reflection is used because a provider may not expose
                                // BufferBlockSize. A missing property is logged instead of
                                // failing.
                                if (log.IsDebugEnabled)
                                {
                                    PropertyInfo pi = crypto.GetType().GetProperty("BufferBlockSize");
                                    if (pi == null)
                                        log.DebugFormat("BufferBlockSize is not exposed by {0}", cryptoProvider);
                                    else
                                        log.DebugFormat("{0} using BufferBlockSize of {1}", cryptoProvider, pi.GetValue(crypto, null));
                                }

                                // Test the Kernel version of the algorithm
                                byte[] data = new byte[LargeBufferMinimum * 8];
                                // The test buffer is 8 * 4096 = 32768 bytes of random data, sized
                                // like a large buffer so the kernel path is exercised at the sizes
                                // it will serve.
                                Random random = new Random();
                                random.NextBytes(data);

                                // The symmetric check only round-trips with the instance's own
                                // default key and IV. It never compares against a managed cipher.
                                if (crypto is SymmetricAlgorithm)
                                {
                                    // Test the Kernel version of Rijndael
                                    using (var rijEnc = ((SymmetricAlgorithm)crypto).CreateEncryptor())
                                    using (var rijDec = ((SymmetricAlgorithm)crypto).CreateDecryptor())
                                    {
                                        byte[] encData = rijEnc.TransformFinalBlock(data, 0, data.Length);
                                        byte[] endDecData = rijDec.TransformFinalBlock(encData, 0, encData.Length);
                                        if (!Util.ArrayEquals(endDecData, data))
                                            throw new NotSupportedException(string.Format("{0} did not encrypt/decrypt correctly, using managed crypto", cryptoProvider));
                                    }
                                }
                                else if (crypto is HashAlgorithm)
                                {
                                    // Test the Kernel version of MD5, SHA1, or SHA256
                                    using (HashAlgorithm hashNormal = (HashAlgorithm)CryptoConfig.CreateFromName(string.Format("System.Security.Cryptography.{0}Managed", name)))
                                    {
                                        // Hash providers must produce exactly the managed result
                                        // for the same buffer, or the kernel type is rejected.
                                        byte[] result1 = ((HashAlgorithm)crypto).ComputeHash(data);
                                        byte[] result2 = hashNormal.ComputeHash(data);
                                        if (!Util.ArrayEquals(result1, result2))
                                            throw new NotSupportedException(string.Format("{0} failed to compute correct result, using managed version", cryptoProvider));
                                    }
                                }
                                else
                                    throw new NotSupportedException(string.Format("Unknown algorithm type for \"{0}\": {1}", cryptoProvider, crypto.GetType()));

                                log.InfoFormat("Kernel crypto is functional using \"{0}\"", cryptoProvider);
                                // Only the Type is returned. This probe instance is disposed in
                                // finally, and callers get fresh instances through
                                // Activator.CreateInstance.
                                return crypto.GetType();
                            }
                            else
                                log.InfoFormat("Kernel crypto is not functional for {0}", name);
                        }
                        catch (Exception ex)
                        {
                            // Any non-fatal failure in the probe or self-test falls through to the
                            // managed lookup below, so a broken kernel provider never becomes the
                            // provider.
                            if (ExceptionUtil.IsFatal(ex))
                                throw;

                            log.WarnFormat("Kernel crypto is not functional ({0}): {1}", cryptoProvider, ex);
                        }
                        finally
                        {
                            if (crypto != null)
                                crypto.Dispose();
                        }
                    }
                }
                else if (MonoUtil.OS != OS.Mac)
                    // Don't print this message on OSX (we intentionally don't try to use kernel crypto on OSX)
                    log.Warn("Kernel crypto is not available");
            }

            // Only reached when no kernel type was returned. The large-buffer Rijndael is
            // therefore AES, which has a 128-bit block. It matches RijndaelManaged's default block
            // size, but not a different one.
            if (name == "Rijndael")
            {
                // Find faster version explicitly
                return typeof(AesCryptoServiceProvider);
            }

            // The instance exists only to learn the concrete default type for the name. A name
            // CryptoConfig cannot resolve throws NotSupportedException, which also fails the
            // static constructor.
            using (IDisposable val = (IDisposable)CryptoConfig.CreateFromName(name))
            {
                if (val == null)
                    throw new NotSupportedException(name);
                return val.GetType();
            }
        }
    }
}
