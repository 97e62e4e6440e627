/*
 * Holds compile-time string constants that label and describe this build.
 */
namespace FlashUart
{
    class Constants
    {
        public const string BUILD = "";

        //build description
        public const string BUILD_COMMENT = "beta version";
    }
}
