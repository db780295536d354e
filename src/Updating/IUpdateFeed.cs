/*
 * Declares a feed contract: fetch named metadata as bytes, and download content by hash and size
 * while reporting progress.
 */
using System;
using Json = System.Runtime.Serialization.Json;

namespace PriveDor.Updating
{
    public interface IUpdateFeed
    {
        byte[] Metadata(string name, int limit, WorkControl control);
        void Download(string hash, long size, string partial, WorkControl control,
            Action<long> progress);
    }
}
