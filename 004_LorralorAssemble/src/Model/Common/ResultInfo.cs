/*
 * Carries the outcome of an operation: a severity, a message id, an optional exception, info
 * strings, and a chain of further results. Constructors that take a message id derive the severity
 * from it through a fixed table. Constructors that take only a severity derive the id from it
 * instead, and that id is None unless the severity is TRACE. The static Add merges two results.
 * The shared OK instance acts as a neutral element there, and any other pair is merged by chaining
 * the second onto the first and raising the first's severity. MustStop and CanContinue read the
 * resulting severity.
 */
using System;

namespace Lorralor.Assemble.Model.Common
{
	public class ResultInfo
	{
		/// <summary>
		/// Not fixed after construction: Add can raise it when another result is merged in.
		/// </summary>
		private ResultTypes resultType;
		private SystemMessageId messageID;
		private System.Exception exception;
		private string[] info;
		/// <summary>
		/// Head of a singly linked chain of merged results; each chained result links to the next
		/// through its own subInfo.
		/// </summary>
		private ResultInfo subInfo;
		private bool sendAsMulti;

		/// <summary>
		/// Shared neutral result with severity NONE, since None maps to NONE. Add tests for it by
		/// reference, so only this instance is skipped; a separately built
		/// ResultInfo(SystemMessageId.None) gets chained like any other. Add never mutates this
		/// instance or chains it.
		/// </summary>
		private static ResultInfo _OK = new ResultInfo(SystemMessageId.None);

		/// <summary>
		/// Exception-only overloads default to ERROR severity and empty info; the message id then
		/// comes from GetMessageIDForResultType and is None.
		/// </summary>
		public ResultInfo(System.Exception exception)
			: this(exception, new string[] { }, ResultTypes.ERROR, false)
		{
		}

		public ResultInfo(System.Exception exception, bool sendAsMulti)
			: this(exception, new string[] { }, ResultTypes.ERROR, sendAsMulti)
		{
		}

		public ResultInfo(System.Exception exception, string info)
			: this(exception, new string[] { info }, ResultTypes.ERROR, false)
		{
		}

		public ResultInfo(System.Exception exception, string info, bool sendAsMulti)
			: this(exception, new string[] { info }, ResultTypes.ERROR, sendAsMulti)
		{
		}

		public ResultInfo(System.Exception exception, string[] info)
			: this(exception, info, ResultTypes.ERROR, false)
		{
		}

		public ResultInfo(System.Exception exception, string[] info, bool sendAsMulti)
			: this(exception, info, ResultTypes.ERROR, sendAsMulti)
		{
		}

		public ResultInfo(System.Exception exception, string info,  ResultTypes resultType)
			: this(exception, new string[] { info }, resultType, false)
		{
		}

		public ResultInfo(System.Exception exception, string info, ResultTypes resultType, bool sendAsMulti)
			: this(exception, new string[] { info }, resultType, sendAsMulti)
		{
		}

		public ResultInfo(System.Exception exception, string[] info, ResultTypes resultType)
			: this(exception, info, resultType, false)
		{
		}

		/// <summary>
		/// The message id is derived from the severity, so only TRACE gives a specific id (Trace);
		/// for example, ERROR yields None.
		/// </summary>
		public ResultInfo(System.Exception exception, string[] info, ResultTypes resultType, bool sendAsMulti)
		{
			this.resultType = resultType;
			this.messageID = GetMessageIDForResultType(resultType);
			this.exception = exception;
			this.sendAsMulti = sendAsMulti;
			AssignInfo(info);
		}

		public ResultInfo(System.Exception exception, SystemMessageId messageID, string[] info)
			: this(exception, messageID, info, false)
		{
		}

		/// <summary>
		/// Here the direction is reversed: the severity comes from the table, for example
		/// PollingError gives ERROR.
		/// </summary>
		public ResultInfo(System.Exception exception, SystemMessageId messageID, string[] info, bool sendAsMulti)
		{
			this.resultType = GetResultTypeForMessageID(messageID);
			this.messageID = messageID;
			this.exception = exception;
			this.sendAsMulti = sendAsMulti;
			AssignInfo(info);
		}

		/// <summary>
		/// The (string[])null cast picks the string[] overload, since a bare null would also fit
		/// the single-string overload; AssignInfo turns the null into an empty array.
		/// </summary>
		public ResultInfo(SystemMessageId messageID)
			: this(messageID, (string[])null, false)
		{
		}

		public ResultInfo(SystemMessageId messageID, bool sendAsMulti)
			: this(messageID, (string[])null, sendAsMulti)
		{
		}

		/// <summary>
		/// With no extra arguments, params supplies an empty array, so Info is empty rather than
		/// null.
		/// </summary>
		public ResultInfo(SystemMessageId messageID, params string[] info)
			: this(messageID, info, false)
		{
		}

		public ResultInfo(SystemMessageId messageID, string info, bool sendAsMulti)
			: this(messageID, new string[] { info }, sendAsMulti)
		{
		}

		/// <summary>
		/// No exception is taken here, so Exception stays null.
		/// </summary>
		public ResultInfo(SystemMessageId messageID, string[] info, bool sendAsMulti)
		{
			this.resultType = GetResultTypeForMessageID(messageID);
			this.messageID = messageID;
			this.sendAsMulti = sendAsMulti;
			AssignInfo(info);
		}


		public ResultTypes ResultType
		{
			get
			{
				return this.resultType;
			}
		}

		public SystemMessageId MessageID
		{
			get
			{
				return this.messageID;
			}
		}

		public System.Exception Exception
		{
			get
			{
				return this.exception;
			}
		}

		/// <summary>
		/// Never null, because AssignInfo replaces null with an empty array. The stored array
		/// itself is returned, so changes a caller makes to it are seen by every reader.
		/// </summary>
		public string[] Info
		{
			get
			{
				return this.info;
			}
		}

		/// <summary>
		/// Only the first chained result; later ones are reached by following each result's SubInfo
		/// in turn.
		/// </summary>
		public ResultInfo SubInfo
		{
			get
			{
				return this.subInfo;
			}
		}

		public bool SendAsMulti
		{
			get
			{
				return this.sendAsMulti;
			}
		}

		/// <summary>
		/// Maps each known message id to its severity. Ids not listed here, and None, give NONE.
		/// ControlSystemNotConnected is the only id that yields ALARM.
		/// </summary>
		public static ResultTypes GetResultTypeForMessageID(SystemMessageId messageID)
		{
			switch (messageID)
			{
				case SystemMessageId.CantConnect:
					return ResultTypes.ERROR;
				case SystemMessageId.RTCOutOfOrder:
					return ResultTypes.WARNING;
				case SystemMessageId.DataRepairedByCRC:
					return ResultTypes.WARNING;
				case SystemMessageId.Changed:
					return ResultTypes.INFO;
				case SystemMessageId.ComPortByteSkipped:
					return ResultTypes.WARNING;
				case SystemMessageId.ComPortCommandError:
					return ResultTypes.ERROR;
				case SystemMessageId.ComPortCommandRetries:
					return ResultTypes.WARNING;
				case SystemMessageId.ComPortConnected:
					return ResultTypes.INFO;
				case SystemMessageId.ComPortDisconnected:
					return ResultTypes.INFO;
				case SystemMessageId.ComPortMissing:
					return ResultTypes.ERROR;
				case SystemMessageId.ComPortSlow:
					return ResultTypes.WARNING;
				case SystemMessageId.ComPortTimeout:
					return ResultTypes.WARNING;
				case SystemMessageId.Connected:
					return ResultTypes.INFO;
				case SystemMessageId.CurrentPortValue:
					return ResultTypes.TRACE;
				case SystemMessageId.Disconnected:
					return ResultTypes.INFO;
				case SystemMessageId.ControlSystemNotConnected:
					return ResultTypes.ALARM;
				case SystemMessageId.ControlSystemConnected:
					return ResultTypes.INFO;
				case SystemMessageId.DividedZero:
					return ResultTypes.ERROR;
				case SystemMessageId.AddressOutOfRange:
					return ResultTypes.ERROR;
				case SystemMessageId.InitializePort:
					return ResultTypes.TRACE;
				case SystemMessageId.InvalidPortType:
					return ResultTypes.ERROR;
				case SystemMessageId.LoadDataOfType:
					return ResultTypes.INFO;
				case SystemMessageId.RecursiveOperation:
					return ResultTypes.ERROR;
				case SystemMessageId.ResetOutput:
					return ResultTypes.INFO;
				case SystemMessageId.SaveDataOfType:
					return ResultTypes.INFO;
				case SystemMessageId.SendDataOfType:
					return ResultTypes.TRACE;
				case SystemMessageId.SensorNotConnected:
					return ResultTypes.WARNING;
				case SystemMessageId.Started:
					return ResultTypes.INFO;
				case SystemMessageId.Stopped:
					return ResultTypes.INFO;
				case SystemMessageId.Trace:
					return ResultTypes.TRACE;
				case SystemMessageId.UnInitializePort:
					return ResultTypes.INFO;
				case SystemMessageId.ValueOutOfRange:
					return ResultTypes.WARNING;
				case SystemMessageId.InputNotConnected:
					return ResultTypes.WARNING;
				case SystemMessageId.OutputNotConnected:
					return ResultTypes.WARNING;
				case SystemMessageId.InitializePortError:
					return ResultTypes.ERROR;
				case SystemMessageId.LoadDataOfTypeFailed:
					return ResultTypes.ERROR;
				case SystemMessageId.SendDataOfTypeFailed:
					return ResultTypes.WARNING;
				case SystemMessageId.SaveDataOfTypeFailed:
					return ResultTypes.ERROR;
				case SystemMessageId.LoadConfigPackError:
					return ResultTypes.ERROR;
				case SystemMessageId.CommandQueueCommandError:
					return ResultTypes.ERROR;
				case SystemMessageId.LogicProcessorStartWorkerError:
					return ResultTypes.ERROR;
				case SystemMessageId.SchemaStartError:
					return ResultTypes.ERROR;
				case SystemMessageId.SchemaStopError:
					return ResultTypes.ERROR;
				case SystemMessageId.PollingError:
					return ResultTypes.ERROR;
				case SystemMessageId.PortGetValueFailed:
					return ResultTypes.ERROR;
				case SystemMessageId.PortSetValueFailed:
					return ResultTypes.ERROR;
				case SystemMessageId.PortComputeValueFailed:
					return ResultTypes.ERROR;
				case SystemMessageId.LoadError:
					return ResultTypes.ERROR;
				case SystemMessageId.OutOfMemory:
					return ResultTypes.ERROR;
				case SystemMessageId.UnkownError:
					return ResultTypes.ERROR;
				case SystemMessageId.ObjectInactive:
					return ResultTypes.WARNING;
				case SystemMessageId.SchemaStopping:
					return ResultTypes.INFO;
				case SystemMessageId.SchemaRestarting:
					return ResultTypes.INFO;
				case SystemMessageId.InvalidVersionReceived:
					return ResultTypes.ERROR;
				case SystemMessageId.NoVersionReceived:
					return ResultTypes.ERROR;
				case SystemMessageId.ClientCantConnect:
					return ResultTypes.ERROR;
				case SystemMessageId.ReceiveDataFailed:
					return ResultTypes.WARNING;
				case SystemMessageId.SchemaStarted:
					return ResultTypes.INFO;
				case SystemMessageId.None:
				default:
					return ResultTypes.NONE;
			}
		}

		/// <summary>
		/// Only TRACE maps to a specific id; every other severity, including any value not listed,
		/// gives None.
		/// </summary>
		public static SystemMessageId GetMessageIDForResultType(ResultTypes resultType)
		{
			switch (resultType)
			{
				case ResultTypes.TRACE:
					return SystemMessageId.Trace;
				case ResultTypes.ERROR:
				case ResultTypes.WARNING:
				case ResultTypes.INFO:
				case ResultTypes.NONE:
				case ResultTypes.ALARM:
				case ResultTypes.PORTMESSAGE:
				default:
					return SystemMessageId.None;
			}
		}

		public static ResultInfo OK
		{
			get
			{
				return _OK;
			}
		}

		/// <summary>
		/// Keeps the invariant that info is never null. A non-null array is stored by reference,
		/// not copied.
		/// </summary>
		private void AssignInfo(string[] c)
		{
			if (c == null)
			{
				this.info = new string[] { };
			}
			else
			{
				this.info = c;
			}
		}

		/// <summary>
		/// Merges two results and returns the one to keep. If riCur is null, riSub is returned,
		/// which may itself be null. If either argument is the OK instance, the other one is
		/// returned unchanged, so Add(OK, w) gives w and Add(e, OK) gives e. Otherwise riSub is
		/// chained onto riCur, and riCur is changed in place and returned.
		/// </summary>
		public static ResultInfo Add(ResultInfo riCur, ResultInfo riSub)
		{
			if (riCur == null)
			{
				return riSub;
			}
			else
			{
				// Reference comparison against the shared instance, not a comparison of severity.
				if (riSub == ResultInfo._OK)
				{
					return riCur;
				}
				else if (riCur == ResultInfo._OK)
				{
					return riSub;
				}
				else
				{
					// From here on riCur's severity and chain include riSub; riSub itself is left
					// unchanged.
					riCur.Add(riSub);
					return riCur;
				}
			}
		}

		/// <summary>
		/// Severity becomes whichever of the two compares greater as enum values, so merging can
		/// raise it but never lower it.
		/// </summary>
		private void Add(ResultInfo c)
		{
			if (c.ResultType > this.resultType)
			{
				this.resultType = c.ResultType;
			}
			Append(c);
		}

		/// <summary>
		/// Walks recursively to the end of the chain and attaches c there. Because c keeps its own
		/// subInfo, appending a chained result attaches its whole chain, and the recursion depth
		/// grows with chain length.
		/// </summary>
		private void Append(ResultInfo c)
		{
			if (this.subInfo == null)
			{
				this.subInfo = c;
			}
			else
			{
				this.subInfo.Append(c);
			}
		}

		public bool CanContinue
		{
			get
			{
				return !this.MustStop;
			}
		}

		/// <summary>
		/// Only ERROR and ALARM stop; WARNING, INFO, TRACE, NONE and PORTMESSAGE all allow
		/// continuing.
		/// </summary>
		public bool MustStop
		{
			get
			{
				return (resultType == ResultTypes.ERROR ) || (resultType == ResultTypes.ALARM);
			}
		}

        public bool IsINFO
        {
            get
            {
                return (resultType == ResultTypes.INFO);
            }
        }

        public bool IsWARNING
        {
            get
            {
                return (resultType == ResultTypes.WARNING);
            }
        }

        public bool IsERROR()
        {
            return (resultType == ResultTypes.ERROR);
        }
        public bool IsALARM()
        {
            return (resultType == ResultTypes.ALARM);
        }
    }
}
