/*
 * Data contracts for a client binding: configuration naming client, shared and admin roots; a
 * baseline of captured files with size, SHA-256 and a shared flag; a build receipt whose members
 * serialize under lowercase JSON names; and a tally from a client check. Only ClientCheck carries
 * logic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using PriveDor.Updating;

namespace PriveDor.Clients
{
    [DataContract]
    public sealed class ClientBindingConfig
    {
        [DataMember] public int Schema = 1;
        [DataMember] public string Compatibility = "PW 1.5.5 / 2567";
        [DataMember] public string ClientRoot, SharedRoot, AdminRoot, BuildReceipt;
    }

    [DataContract]
    public sealed class ClientFile
    {
        [DataMember] public string Path;
        [DataMember] public long Size;
        [DataMember] public string Sha256;
        [DataMember] public bool Shared;
    }

    [DataContract]
    public sealed class ClientBaseline
    {
        [DataMember] public int Schema = 1;
        [DataMember] public string ClientRoot, CapturedUtc, Compatibility;
        [DataMember] public string Fingerprint;
        [DataMember] public List<ClientFile> Files = new List<ClientFile>();
    }

    [DataContract]
    public sealed class BuildReceipt
    {
        [DataMember(Name = "schema")] public int Schema;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "build")] public string Build;
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "sha256")] public string Sha256;
    }

    public sealed class ClientCheck
    {
        public int Checked, Changed, Missing, Added; public long Bytes;
        /// <summary>
        /// True only when nothing changed, went missing or appeared; Checked and Bytes are not
        /// consulted, so a check that counted zero files still reports healthy.
        /// </summary>
        public bool Healthy { get { return Changed == 0 && Missing == 0 && Added == 0; } }
    }
}
