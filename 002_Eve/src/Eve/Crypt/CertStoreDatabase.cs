/*
 * Keeps the senders' certificate entries of EVECERTSTORE through NHibernate: LoadCerts queries one
 * sender's entries of one type, and both LoadCert overloads pick the first entry with the wanted
 * status from that list. The password of the PKCS#12 data is stored as Base64 text made by
 * EncryptPassword, and DecryptPassword turns it back into a read-only SecureString; both use the
 * one key in PasswordKey. ToString(SecureString) turns a password into a plain string, both for
 * encryption and for certificate import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NHibernate;
using NHibernate.Linq;
using Quanedex.Entities;

namespace Eve.Crypt
{
    /// <summary>
    /// The certificates of the senders (table EVECERTSTORE): a PKCS#12 container per entry, its
    /// password kept encrypted, the same password always as the same text.
    /// </summary>
    public static partial class CertStoreDatabase
    {
        /// <summary>
        /// Computed once at type initialization as a 32-byte SHA-256 hash, the key length of
        /// AES-256; EncryptPassword and DecryptPassword must share it, or stored passwords can no
        /// longer be read.
        /// </summary>
        private static readonly byte[] PasswordKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("EveCertStore"));

        /// <summary>An entry found in the store.</summary>
        public class LoadCertResult
        {
            public LoadCertResult(EveCertStore certStoreEntry)
            {
                CertStoreEntry = certStoreEntry;
            }

            public EveCertStore CertStoreEntry { get; }
        }

        /// <summary>The stored name of an entry type.</summary>
        public static string ToString(CertStoreEntryType type)
        {
            return type.ToString().ToUpperInvariant();
        }

        /// <summary>All entries of the sender of this type, newest first.</summary>
        public static IEnumerable<LoadCertResult> LoadCerts(ISession session, AbsenderOnlineversand absender, CertStoreEntryType type)
        {
            var typeName = ToString(type);
            // The first ToList runs the query in the database, so wrapping each entry in
            // LoadCertResult happens in memory; the highest CertStoreId comes first.
            return session.Query<EveCertStore>()
                .Where(x => x.Absender == absender && x.CertStoreType == typeName)
                .OrderByDescending(x => x.CertStoreId)
                .ToList()
                .Select(x => new LoadCertResult(x))
                .ToList();
        }

        /// <summary>The newest entry of the sender with this type and status, or null.</summary>
        public static EveCertStore LoadCert(ISession session, AbsenderOnlineversand absender, CertStoreEntryType type, EveCertStoreStatus status)
        {
            return LoadCerts(session, absender, type)
                .Select(x => x.CertStoreEntry)
                .FirstOrDefault(x => x.Status == status);
        }

        /// <summary>As <see cref="LoadCert(ISession, AbsenderOnlineversand, CertStoreEntryType, EveCertStoreStatus)"/>, in a session of its own.</summary>
        [Obsolete("Use the overload with a session.")]
        public static EveCertStore LoadCert(AbsenderOnlineversand absender, CertStoreEntryType type, EveCertStoreStatus status)
        {
            using (var session = Quanedex.Common.DbUtil.DatabaseHelper.SessionFactory.OpenSession())
            {
                return LoadCert(session, absender, type, status);
            }
        }

        public static string EncryptPassword(SecureString password)
        {
            if (password == null)
                return null;
            // Aes.Create defaults to CBC with PKCS7 padding, so a 5-character ASCII password
            // becomes 5 bytes, padded to one 16-byte block, then 24 Base64 characters.
            var data = Encoding.UTF8.GetBytes(ToString(password));
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(PasswordKey, new byte[16]))
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
        }

        public static SecureString DecryptPassword(string encryptedPassword)
        {
            if (encryptedPassword == null)
                return null;
            var cipher = Convert.FromBase64String(encryptedPassword);
            byte[] data;
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(PasswordKey, new byte[16]))
                data = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            var password = new SecureString();
            foreach (var c in Encoding.UTF8.GetString(data))
                password.AppendChar(c);
            password.MakeReadOnly();
            return password;
        }

        public static string ToString(SecureString value)
        {
            if (value == null)
                return null;
            // Copies the secret into unmanaged memory; the finally block zeroes and frees it even
            // when reading it into a string fails.
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
