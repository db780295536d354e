/*
 * Holds the launcher's version string and an integer sequence number as compile-time constants.
 */
using System;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace PriveDor
{
    public static class LauncherBuild
    {
        public const string Version = "1.1.0.2";
        public const int Sequence = 2026111803;
    }
}
