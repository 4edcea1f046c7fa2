using System;
using System.Reactive;
using System.Reactive.Linq;

namespace OBDEREN.Observables.Messaging
{
	public static class MsgTypeExtension
	{
		public static bool IsFailureOrError(this MsgType msg)
		{
			if (msg == MsgType.Error) return true;
			if (msg == MsgType.Failure) return true;
			return false;
		}
	}

	public abstract class BaseObsVal
	{
		[Flags]
		public enum StringFormat : byte
		{
			/// <summary>
			/// Combine flags to pick parts; with none set only the value is written.
			/// </summary>
			SenderType = 1 << 0, // 1
			Name = 1 << 1, // 2
			TimeStamp = 1 << 2
		}

		public abstract object OName { get; }
		public abstract object OVal { get; }
		public abstract Type SenderBaseType { get; }
		public abstract Type SenderType { get; }
		public abstract Type ValType { get; }
		public abstract Type NameType { get; }

		public abstract DateTime Timestamp { get; }
		public abstract string ToString(StringFormat format);

		protected BaseObsVal() { }

		public const string StringSeparator = " | ";
	}

	//readonly since there is no Set method, only T Value
	//but the Sender is limited to specific types
	//use object as Sender, since there is little control over this anyway
	//don't us Sender to Recognize if the different message classes send the MessageType
	//use the NameType to check for types
	public class ObsVal<TName, TValue> : BaseObsVal
	{
		public TName Name { get; private set; }

		public override object OName => this.Name;

		private readonly Type _senderType;

		public TValue Val { get; private set; }

		public override object OVal => this.Val;

		private readonly DateTime _timeStamp = DateTime.Now;
		public override DateTime Timestamp => _timeStamp;


		/// <summary>
		/// The sender must not be null, since its type is read at once; the timestamp is taken at
		/// construction, not at publish time.
		/// </summary>
		public ObsVal(object sender, TName name, TValue value)  //ctor
		{
			_senderType = sender.GetType();
			Name = name;
			Val = value;
		}

		/// <summary>
		/// Throws when Val is null, because the runtime type is read from the value.
		/// </summary>
		public override Type ValType => this.Val.GetType();

		public override Type SenderType => _senderType;
		public override Type SenderBaseType
		{
			get
			{
				// The direct base type groups subclasses under one originator; a sender deriving
				// straight from object has no useful base, so its own type is used.
				var ret = _senderType.BaseType; //use base type determine the message originator, since otherwiese there can be too many instances
				if (ret == typeof(object)) ret = _senderType;
				return ret;
			}
		}
		/// <summary>
		/// Throws when Name is null, for the same reason.
		/// </summary>
		public override Type NameType => Name.GetType();

		public override string ToString()
		{
			return Name + StringSeparator + Val + StringSeparator + _senderType.Name;
		}
		public override string ToString(StringFormat format)
		{
			// Name is prepended, then the sender appended, then the time prepended last so it
			// always leads, e.g. "12:03:05.120 | Error | 42 | Worker".
			string ret = "";

			ret += Val;

			if (format.HasFlag(StringFormat.Name))
			{
				ret = Name + StringSeparator + ret;
			}

			if (format.HasFlag(StringFormat.SenderType))
			{
				ret = ret + StringSeparator + _senderType.Name;
			}

			if (format.HasFlag(StringFormat.TimeStamp))
			{
				ret = this._timeStamp.ToString("HH:mm:ss.fff") + StringSeparator + ret;
			}
			return ret;
		}
	}
}
