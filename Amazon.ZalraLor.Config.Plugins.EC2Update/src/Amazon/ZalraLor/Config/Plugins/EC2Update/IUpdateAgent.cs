/*
 * Declares the contract through which an update agent displays the installed EC2Config version.
 */
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Plugins.EC2Update.Common;
using Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Plugins.EC2Update
{
    public interface IUpdateAgent
    {
        void DisplayEC2ConfigVersion();
    }
}
