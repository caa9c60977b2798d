namespace Fenlerio.Firmware.IO
{
    /// <summary>
    /// VISA return status values.
    /// </summary>
    public enum ViStatus : uint
    {
        /// <summary>
        /// Operation completed successfully.
        /// </summary>
        VI_SUCCESS = 0x00000000,

        /// <summary>
        /// Specified event is now enabled at the specified mechanism(s).
        /// </summary>
        VI_SUCCESS_EVENT_EN = 0x3FFF0002,

        /// <summary>
        /// Specified event is now disabled at the specified mechanism(s).
        /// </summary>
        VI_SUCCESS_EVENT_DIS = 0x3FFF0003,

        /// <summary>
        /// The optional operation completed successfully, but the queue of
        /// events is empty.
        /// </summary>
        VI_SUCCESS_QUEUE_EMPTY = 0x3FFF0004,

        /// <summary>
        /// The specified termination character was read.
        /// </summary>
        VI_SUCCESS_TERM_CHAR = 0x3FFF0005,

        /// <summary>
        /// The number of bytes transferred is equal to the requested count.
        /// </summary>
        VI_SUCCESS_MAX_CNT = 0x3FFF0006,

        /// <summary>
        /// The session was opened, but the device at the specified address
        /// is not responding.
        /// </summary>
        VI_SUCCESS_DEV_NPRESENT = 0x3FFF007D,

        /// <summary>
        /// The specified trigger line is already mapped to the specified lines.
        /// </summary>
        VI_SUCCESS_TRIG_MAPPED = 0x3FFF007E,

        /// <summary>
        /// There are still events in the queue.
        /// </summary>
        VI_SUCCESS_QUEUE_NEMPTY = 0x3FFF0080,

        /// <summary>
        /// The event was handled; no other handlers are invoked for it on
        /// this session.
        /// </summary>
        VI_SUCCESS_NCHAIN = 0x3FFF0098,

        /// <summary>
        /// The lock was acquired and the session now holds nested shared
        /// locks.
        /// </summary>
        VI_SUCCESS_NESTED_SHARED = 0x3FFF0099,

        /// <summary>
        /// The lock was acquired and the session now holds nested exclusive
        /// locks.
        /// </summary>
        VI_SUCCESS_NESTED_EXCLUSIVE = 0x3FFF009A,

        /// <summary>
        /// The asynchronous operation was performed synchronously.
        /// </summary>
        VI_SUCCESS_SYNC = 0x3FFF009B,

        /// <summary>
        /// The event queue for the specified type has overflowed.
        /// </summary>
        VI_WARN_QUEUE_OVERFLOW = 0x3FFF000C,

        /// <summary>
        /// The specified configuration either does not exist or could not
        /// be loaded using VISA-specified defaults.
        /// </summary>
        VI_WARN_CONFIG_NLOADED = 0x3FFF0077,

        /// <summary>
        /// The specified object reference is uninitialized.
        /// </summary>
        VI_WARN_NULL_OBJECT = 0x3FFF0082,

        /// <summary>
        /// A defined attribute is valid in at least one implementation,
        /// but it is not defined in this implementation.
        /// </summary>
        VI_WARN_NSUP_ATTR_STATE = 0x3FFF0084,

        /// <summary>
        /// The status code passed to the operation could not be interpreted.
        /// </summary>
        VI_WARN_UNKNOWN_STATUS = 0x3FFF0085,

        /// <summary>
        /// The specified buffer is not supported.
        /// </summary>
        VI_WARN_NSUP_BUF = 0x3FFF0088,

        /// <summary>
        /// An optional extended function is not implemented.
        /// </summary>
        VI_WARN_EXT_FUNC_NIMPL = 0x3FFF00A9,

        /// <summary>
        /// Specifies that this is an error code.
        /// </summary>
        _VI_ERROR = 0x80000000,

        /// <summary>
        /// Unknown system error.
        /// </summary>
        VI_ERROR_SYSTEM_ERROR = _VI_ERROR + 0x3FFF0000,

        /// <summary>
        /// The given session or object reference is invalid.
        /// </summary>
        VI_ERROR_INV_OBJECT = _VI_ERROR + 0x3FFF000E,

        /// <summary>
        /// The resource is locked, so the lock or operation cannot be
        /// obtained or performed.
        /// </summary>
        VI_ERROR_RSRC_LOCKED = _VI_ERROR + 0x3FFF000F,

        /// <summary>
        /// Specified expression is syntactically invalid.
        /// </summary>
        VI_ERROR_INV_EXPR = _VI_ERROR + 0x3FFF0010,

        /// <summary>
        /// Insufficient location information or the device or resource is
        /// not present in the system.
        /// </summary>
        VI_ERROR_RSRC_NFOUND = _VI_ERROR + 0x3FFF0011,

        /// <summary>
        /// Invalid resource reference specified.
        /// </summary>
        VI_ERROR_INV_RSRC_NAME = _VI_ERROR + 0x3FFF0012,

        /// <summary>
        /// Invalid access mode.
        /// </summary>
        VI_ERROR_INV_ACC_MODE = _VI_ERROR + 0x3FFF0013,

        /// <summary>
        /// Timeout expired before operation completed.
        /// </summary>
        VI_ERROR_TMO = _VI_ERROR + 0x3FFF0015,

        /// <summary>
        /// Unable to deallocate the previously allocated data structures
        /// corresponding to this session or object reference.
        /// </summary>
        VI_ERROR_CLOSING_FAILED = _VI_ERROR + 0x3FFF0016,

        /// <summary>
        /// Specified degree is invalid.
        /// </summary>
        VI_ERROR_INV_DEGREE = _VI_ERROR + 0x3FFF001B,

        /// <summary>
        /// Specified job identifier is invalid.
        /// </summary>
        VI_ERROR_INV_JOB_ID = _VI_ERROR + 0x3FFF001C,

        /// <summary>
        /// The specified attribute is not defined by the referenced resource.
        /// </summary>
        VI_ERROR_NSUP_ATTR = _VI_ERROR + 0x3FFF001D,

        /// <summary>
        /// The specified state of the attribute is not valid, or is not
        /// supported as defined by the resource.
        /// </summary>
        VI_ERROR_NSUP_ATTR_STATE = _VI_ERROR + 0x3FFF001E,

        /// <summary>
        /// The specified attribute is read-only.
        /// </summary>
        VI_ERROR_ATTR_READONLY = _VI_ERROR + 0x3FFF001F,

        /// <summary>
        /// The specified type of lock is not supported by this resource.
        /// </summary>
        VI_ERROR_INV_LOCK_TYPE = _VI_ERROR + 0x3FFF0020,

        /// <summary>
        /// The access key to the resource is invalid.
        /// </summary>
        VI_ERROR_INV_ACCESS_KEY = _VI_ERROR + 0x3FFF0021,

        /// <summary>
        /// Specified event type is not supported by the resource.
        /// </summary>
        VI_ERROR_INV_EVENT = _VI_ERROR + 0x3FFF0026,

        /// <summary>
        /// Invalid mechanism specified.
        /// </summary>
        VI_ERROR_INV_MECH = _VI_ERROR + 0x3FFF0027,

        /// <summary>
        /// A handler is not currently installed for the specified event.
        /// </summary>
        VI_ERROR_HNDLR_NINSTALLED = _VI_ERROR + 0x3FFF0028,

        /// <summary>
        /// The given handler reference is invalid.
        /// </summary>
        VI_ERROR_INV_HNDLR_REF = _VI_ERROR + 0x3FFF0029,

        /// <summary>
        /// The specified context is invalid.
        /// </summary>
        VI_ERROR_INV_CONTEXT = _VI_ERROR + 0x3FFF002A,

        /// <summary>
        /// The event queue for the specified type has overflowed (usually
        /// due to previous events not having been closed).
        /// </summary>
        VI_ERROR_QUEUE_OVERFLOW = _VI_ERROR + 0x3FFF002D,

        /// <summary>
        /// You must be enabled for events of the specified type in order to
        /// receive them.
        /// </summary>
        VI_ERROR_NENABLED = _VI_ERROR + 0x3FFF002F,

        /// <summary>
        /// User abort occurred during transfer.
        /// </summary>
        VI_ERROR_ABORT = _VI_ERROR + 0x3FFF0030,

        /// <summary>
        /// Violation of raw write protocol occurred during transfer.
        /// </summary>
        VI_ERROR_RAW_WR_PROT_VIOL = _VI_ERROR + 0x3FFF0034,

        /// <summary>
        /// Violation of raw read protocol occurred during transfer.
        /// </summary>
        VI_ERROR_RAW_RD_PROT_VIOL = _VI_ERROR + 0x3FFF0035,

        /// <summary>
        /// Device reported an output protocol error during transfer.
        /// </summary>
        VI_ERROR_OUTP_PROT_VIOL = _VI_ERROR + 0x3FFF0036,

        /// <summary>
        /// Device reported an input protocol error during transfer.
        /// </summary>
        VI_ERROR_INP_PROT_VIOL = _VI_ERROR + 0x3FFF0037,

        /// <summary>
        /// Bus error occurred during transfer.
        /// </summary>
        VI_ERROR_BERR = _VI_ERROR + 0x3FFF0038,

        /// <summary>
        /// Unable to queue the asynchronous operation because there is
        /// already an operation in progress.
        /// </summary>
        VI_ERROR_IN_PROGRESS = _VI_ERROR + 0x3FFF0039,

        /// <summary>
        /// Unable to start the operation because the setup is invalid.
        /// </summary>
        VI_ERROR_INV_SETUP = _VI_ERROR + 0x3FFF003A,

        /// <summary>
        /// Unable to queue the asynchronous operation.
        /// </summary>
        VI_ERROR_QUEUE_ERROR = _VI_ERROR + 0x3FFF003B,

        /// <summary>
        /// VISA failed to allocate memory.
        /// </summary>
        VI_ERROR_ALLOC = _VI_ERROR + 0x3FFF003C,

        /// <summary>
        /// Invalid mask specified.
        /// </summary>
        VI_ERROR_INV_MASK = _VI_ERROR + 0x3FFF003D,

        /// <summary>
        /// An error occurred during transfer.
        /// </summary>
        VI_ERROR_IO = _VI_ERROR + 0x3FFF003E,

        /// <summary>
        /// The specified format specifier is invalid.
        /// </summary>
        VI_ERROR_INV_FMT = _VI_ERROR + 0x3FFF003F,

        /// <summary>
        /// The specified format is not supported for this type of operation.
        /// </summary>
        VI_ERROR_NSUP_FMT = _VI_ERROR + 0x3FFF0041,

        /// <summary>
        /// Specifed trigger line is currently in use.
        /// </summary>
        VI_ERROR_LINE_IN_USE = _VI_ERROR + 0x3FFF0042,

        /// <summary>
        /// The specified trigger line is not reserved for use by this
        /// resource.
        /// </summary>
        VI_ERROR_LINE_NRESERVED = _VI_ERROR + 0x3FFF0043,

        /// <summary>
        /// The specified mode is not supported by this resource.
        /// </summary>
        VI_ERROR_NSUP_MODE = _VI_ERROR + 0x3FFF0046,

        /// <summary>
        /// A service request has not been received for the session.
        /// </summary>
        VI_ERROR_SRQ_NOCCURRED = _VI_ERROR + 0x3FFF004A,

        /// <summary>
        /// Invalid address space specified.
        /// </summary>
        VI_ERROR_INV_SPACE = _VI_ERROR + 0x3FFF004E,

        /// <summary>
        /// Invalid offset specified.
        /// </summary>
        VI_ERROR_INV_OFFSET = _VI_ERROR + 0x3FFF0051,

        /// <summary>
        /// Invalid access width specified.
        /// </summary>
        VI_ERROR_INV_WIDTH = _VI_ERROR + 0x3FFF0052,

        /// <summary>
        /// The specified operation is not supported at the specified offset.
        /// </summary>
        VI_ERROR_NSUP_OFFSET = _VI_ERROR + 0x3FFF0054,

        /// <summary>
        /// This resource does not support variable width accessing.
        /// </summary>
        VI_ERROR_NSUP_VAR_WIDTH = _VI_ERROR + 0x3FFF0055,

        /// <summary>
        /// Specified window is not mapped into the VXIbus interface.
        /// </summary>
        VI_ERROR_WINDOW_NMAPPED = _VI_ERROR + 0x3FFF0057,

        /// <summary>
        /// A previous response is still pending.
        /// </summary>
        VI_ERROR_RESP_PENDING = _VI_ERROR + 0x3FFF0059,

        /// <summary>
        /// No listeners condition is detected (both NRFD and NDAC are
        /// deasserted).
        /// </summary>
        VI_ERROR_NLISTENERS = _VI_ERROR + 0x3FFF005F,

        /// <summary>
        /// Not currently the controller for the specified GPIB interface,
        /// and the specified operation requires the ability to act as
        /// controller in charge.
        /// </summary>
        VI_ERROR_NCIC = _VI_ERROR + 0x3FFF0060,

        /// <summary>
        /// The interface associated with this session is not currently the
        /// system controller.
        /// </summary>
        VI_ERROR_NSYS_CNTLR = _VI_ERROR + 0x3FFF0061,

        /// <summary>
        /// The operation is not supported by this resource.
        /// </summary>
        VI_ERROR_NSUP_OPER = _VI_ERROR + 0x3FFF0067,

        /// <summary>
        /// Cannot accept new interrupts because the VXIbus interface
        /// currently has an unprocessed interrupt.
        /// </summary>
        VI_ERROR_INTR_PENDING = _VI_ERROR + 0x3FFF0068,

        /// <summary>
        /// A parity error occurred during transfer.
        /// </summary>
        VI_ERROR_ASRL_PARITY = _VI_ERROR + 0x3FFF006A,

        /// <summary>
        /// A framing error occurred during transfer.
        /// </summary>
        VI_ERROR_ASRL_FRAMING = _VI_ERROR + 0x3FFF006B,

        /// <summary>
        /// An overrun error occurred during transfer.
        /// </summary>
        VI_ERROR_ASRL_OVERRUN = _VI_ERROR + 0x3FFF006C,

        /// <summary>
        /// The specified trigger line is currently not mapped.
        /// </summary>
        VI_ERROR_TRIG_NMAPPED = _VI_ERROR + 0x3FFF006E,

        /// <summary>
        /// The specified offset is not properly aligned for the access
        /// width of the operation.
        /// </summary>
        VI_ERROR_NSUP_ALIGN_OFFSET = _VI_ERROR + 0x3FFF0070,

        /// <summary>
        /// A specified user buffer is not valid or cannot be accessed for
        /// the required size.
        /// </summary>
        VI_ERROR_USER_BUF = _VI_ERROR + 0x3FFF0071,

        /// <summary>
        /// The resource is valid, but VISA cannot currently access it.
        /// </summary>
        VI_ERROR_RSRC_BUSY = _VI_ERROR + 0x3FFF0072,

        /// <summary>
        /// The operation is not supported for the specified width access.
        /// </summary>
        VI_ERROR_NSUP_WIDTH = _VI_ERROR + 0x3FFF0076,

        /// <summary>
        /// Invalid parameter specified.
        /// </summary>
        VI_ERROR_INV_PARAMETER = _VI_ERROR + 0x3FFF0078,

        /// <summary>
        /// Invalid protocol specified.
        /// </summary>
        VI_ERROR_INV_PROT = _VI_ERROR + 0x3FFF0079,

        /// <summary>
        /// Invalid size of window specified.
        /// </summary>
        VI_ERROR_INV_SIZE = _VI_ERROR + 0x3FFF007B,

        /// <summary>
        /// Specified window is already mapped into the VXIbus interface.
        /// </summary>
        VI_ERROR_WINDOW_MAPPED = _VI_ERROR + 0x3FFF0080,

        /// <summary>
        /// The specified operation is not implemented.
        /// </summary>
        VI_ERROR_NIMPL_OPER = _VI_ERROR + 0x3FFF0081,

        /// <summary>
        /// Invalid length specified.
        /// </summary>
        VI_ERROR_INV_LENGTH = _VI_ERROR + 0x3FFF0083,

        /// <summary>
        /// Invalid mode specified.
        /// </summary>
        VI_ERROR_INV_MODE = _VI_ERROR + 0x3FFF0091,

        /// <summary>
        /// No lock of the requested type is currently held on the specified
        /// session.
        /// </summary>
        VI_ERROR_SESN_NLOCKED = _VI_ERROR + 0x3FFF009C,

        /// <summary>
        /// The device does not export any memory.
        /// </summary>
        VI_ERROR_MEM_NSHARED = _VI_ERROR + 0x3FFF009D,

        /// <summary>
        /// A code library required by VISA could not be located or loaded.
        /// </summary>
        VI_ERROR_LIBRARY_NFOUND = _VI_ERROR + 0x3FFF009E,

        /// <summary>
        /// The interface cannot generate an interrupt on the requested
        /// level or with the requested status value.
        /// </summary>
        VI_ERROR_NSUP_INTR = _VI_ERROR + 0x3FFF009F,

        /// <summary>
        /// The specified trigger line is not valid, or the specified
        /// virtual line is currently not available.
        /// </summary>
        VI_ERROR_INV_LINE = _VI_ERROR + 0x3FFF00A0,

        /// <summary>
        /// An error occurred while trying to open the specified file.
        /// Possible reasons include an invalid path or lack of access
        /// rights.
        /// </summary>
        VI_ERROR_FILE_ACCESS = _VI_ERROR + 0x3FFF00A1,

        /// <summary>
        /// An error occurred while performing I/O on the specified file.
        /// </summary>
        VI_ERROR_FILE_IO = _VI_ERROR + 0x3FFF00A2,

        /// <summary>
        /// The specified trigger line is not a valid trigger line or its
        /// use is not supported by this resource.
        /// </summary>
        VI_ERROR_NSUP_LINE = _VI_ERROR + 0x3FFF00A3,

        /// <summary>
        /// The specified value for the mechanism parameter is not
        /// supported by this VISA implementation.
        /// </summary>
        VI_ERROR_NSUP_MECH = _VI_ERROR + 0x3FFF00A4,

        /// <summary>
        /// The interface type is valid, but the specified interface number
        /// is not configured.
        /// </summary>
        VI_ERROR_INTF_NUM_NCONFIG = _VI_ERROR + 0x3FFF00A5,

        /// <summary>
        /// The connection was closed unexpectedly.
        /// Currently this error is only reported on Windows 32-bit and
        /// Windows 64-bit.
        /// It indicates an I/O failure in that the connection was closed
        /// prematurely or the network resource is no longer available.
        /// </summary>
        VI_ERROR_CONN_LOST = _VI_ERROR + 0x3FFF00A6,

        /// <summary>
        /// The remote machine does not exist or is not accepting any
        /// connections.
        /// </summary>
        VI_ERROR_MACHINE_NAVAIL = _VI_ERROR + 0x3FFF00A7,

        /// <summary>
        /// VISA does not have permission to open a session to the specified
        /// resource.
        /// </summary>
        VI_ERROR_NPERMISSION = _VI_ERROR + 0x3FFF00A8,
    }
}
