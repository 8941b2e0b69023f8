/*
 * Defines the ordered stages of a battery reconditioning run, numbered from zero, and the result
 * codes a run can end with, where zero means success.
 */
using Evritra.Modern.Portable.Battery;
using Evritra.Modern.Utilities.Services;
using Native;
using Evritra.Modern.Contracts.SystemManagement.BatteryManagement;

namespace Evritra.Modern.Plugins.Battery.Think
{
    public enum ReconditionStage
    {
        REC_STAGE_PRE_DIS = 0,
        REC_STAGE_PRE_CHG,
        REC_STAGE_DISCHG,
        REC_STAGE_CHG,
        /// <summary>
        /// Takes the value 4, one past the last stage, which equals the number of stages listed
        /// above it.
        /// </summary>
        REC_STAGE_NUM
    }

    public enum ReconditionError
    {
        REC_ERROR_SUCCESS = 0,
        REC_ERROR_SHUTDOWN,
        REC_ERROR_LOGOFF,
        REC_ERROR_BATTERY_REMOVE,
        REC_ERROR_BATTERY_REPLACE,
        REC_ERROR_AC_DETTACH,
        REC_ERROR_USER_CANCEL,
        REC_ERROR_UNEXPECTED
    };
}
