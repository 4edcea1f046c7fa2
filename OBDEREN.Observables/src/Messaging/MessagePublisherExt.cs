/*
 * Sorts published items by the MsgType held in their name, so subscribers can filter the shared
 * stream; each predicate compares OName with MsgType members. The three methods that check the
 * type first return false for null names and for names of another type, such as those from
 * PublishValue.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace OBDEREN.Observables.Messaging
{
    public static class MessagePublisherExt
    {
        public static bool IsErrorOrFailureOrWarning(this BaseObsVal obsv)
        {
            // The is-check runs first, so a null or non-MsgType name gives false before any
            // comparison.
            if ((obsv.OName is MsgType)
                && (obsv.OName.Equals(MsgType.Error) || obsv.OName.Equals(MsgType.Failure) || obsv.OName.Equals(MsgType.Warning)))
            {
                return true;
            }
            return false;
        }

        public static bool IsErrorOrFailure2(this BaseObsVal obsv)
        {
            // Gives the same result as IsErrorOrFailure, but unboxes OName and compares with ==.
            if ((obsv.OName is MsgType)
                && ((MsgType)obsv.OName == MsgType.Error || (MsgType)obsv.OName == MsgType.Failure))
            {
                return true;
            }
            return false;
        }

        public static bool IsErrorOrFailure(this BaseObsVal obsv)
        {
            if ((obsv.OName is MsgType)
                && (obsv.OName.Equals(MsgType.Error) || obsv.OName.Equals(MsgType.Failure)))
            {
                return true;
            }
            return false;
        }

        public static bool IsError(this BaseObsVal obsv)
        {
            // With no type check, the name's own Equals decides.
            if (obsv.OName.Equals(MsgType.Error))
            {
                return true;
            }
            return false;
        }

        public static bool IsFailure(this BaseObsVal obsv)
        {
            if (obsv.OName.Equals(MsgType.Failure))
            {
                return true;
            }
            return false;
        }

        public static bool IsWarning(this BaseObsVal obsv)
        {
            if (obsv.OName.Equals(MsgType.Warning))
            {
                return true;
            }
            return false;
        }

        public static bool IsVerbose(this BaseObsVal obsv)
        {
            if (obsv.OName.Equals(MsgType.Verbose))
            {
                return true;
            }
            return false;
        }

    }
}
