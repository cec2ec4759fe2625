/*
 * Numeric results of the replication methods: 0 means success, positive codes name a failed
 * Validate check, and -1 marks an exception during the copy.
 */
namespace ReplicatorModule
{
    public enum ResultCode
    {
        ERROR_SUCCESS = 0,
        ERROR_SUCCESS_IS_NOT_DEFINED = 2,
        ERROR_TABLE_UNKNOWN = 11,
        ERROR_BLOB_UNKNOWN = 12,
        ERROR_NO_WHERE_CLAUSE = 13,
        ERROR_NO_FILE_PARAMETER_OR_MISSING_INFO = 14,
        ERROR_SPECIFY_EITHER_DIRECTION_IN_OR_OUT = 15,
        ERROR_CHUNK_SIZE_TOO_SMALL = 16,
        // our own errors
        ERROR_SUCCESS_MINUS_ONE = -1
    }
}
