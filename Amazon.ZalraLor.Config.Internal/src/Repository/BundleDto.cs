/*
 * Shared repository types: a change handler for the command repository, the bundle contract, and
 * the kinds of document repository.
 */
using System;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    #region Delegates

    public delegate void CommandRepositoryChangedEventHandler(object sender, EventArgs args);
    #endregion

    #region Interfaces

    /// <summary>
    /// Identity and path members (DownloadDirectory, InstallDirectory, Key, Name, StageDirectory,
    /// StageFile, Version) are read-only. Action, state, type, file, extension, source and id can
    /// be set.
    /// </summary>
    internal interface IBundle
    {
        string Action { get; set; }

        Model.BundleStateDto BundleStateDto { get; set; }

        string BundleType { get; set; }

        string ConfigurationFile { get; set; }

        string DownloadDirectory { get; }

        string Extension { get; set; }

        Guid Id { get; set; }

        string InstallDirectory { get; }

        string Key { get; }

        string Name { get; }

        string SourceUrl { get; set; }

        string StageDirectory { get; }

        string StageFile { get; }

        BundleStateEnum State { get; set; }

        Version Version { get; }
    }
    #endregion

    #region Enums
    /// <summary>
    /// Unknown is the default value of an uninitialized DocumentRepositoryType, since it is the
    /// first member.
    /// </summary>
    internal enum DocumentRepositoryType
    {
        Unknown,
        Store,
        Todo,
        Current,
        Completed,
        Corrupt,
        Workers
    }
    #endregion
}
