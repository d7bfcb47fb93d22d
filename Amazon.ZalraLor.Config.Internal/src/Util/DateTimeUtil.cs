namespace Amazon.ZalraLor.Config.Internal
{
    public static class DateTimeUtil
    {
        public const int MS_PER_SECOND = 1000;
    }
}

// Namespaces the files import; they hold no types of their own.
namespace Amazon.ZalraLor.Config.Internal.Util
{
}

namespace Amazon.ZalraLor.Config.Internal.CompoundActivity
{
}

namespace Amazon.ZalraLor.Config.Internal.SsmPolling
{
}

namespace Amazon.ZalraLor.Config.Internal.EC2
{
}

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Executor
{
}
