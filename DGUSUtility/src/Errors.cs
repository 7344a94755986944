/*
 * Lists result codes that methods return as ints: 0 is success and negative values are failures,
 * grouped by hundreds by area.
 */
namespace DGUSUtility
{
    public enum Errors
    {
        OK = 0,
        Error = -1,
        ErrorTargetFileAlreadyExists = -4,
        ErrorSameDirectory = -5,
        ErrorProjectNotOpened = -100,
        ErrorSourceDirectoryNotExist = -200,
        ErrorTargetDirectoryNotExist = -201,
        ErrorFileNotExist = -202,
        ErrorSourceFileNotExist = -203,
        ErrorTargetFileNotExist = -204,
        ErrorEncryptFailure = -301,
        ErrorDecryptFailure = -302,
    }
}
