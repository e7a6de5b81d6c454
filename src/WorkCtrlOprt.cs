using System;

using MelviRix.Data.Core;
using MelviRix.Device;

namespace MelviRix.DAQEngine {
	/// <summary>
	/// WorkCtrlOprt
	/// </summary>
	internal class WorkCtrlOprt
	{
		/// <summary>
		/// OprtType
		/// </summary>
		public CtrlOprtType OprtType {
			get;
			private set;
		}

		/// <summary>
		/// ResultHandler
		/// </summary>
		public Action<WorkErrorCode> ResultHandler {
			get;
			private set;
		}

		/// <summary>
		/// Initializes a new instance of the WorkCtrlOprt class.
		/// </summary>
		/// <param name="oprtType"></param>
		/// <param name="handler"></param>
		public WorkCtrlOprt(CtrlOprtType oprtType, Action<WorkErrorCode> handler)
		{
			// Both values are stored as given; a null handler is not rejected here, so whoever
			// invokes ResultHandler must allow for it.
			OprtType = oprtType;
			ResultHandler = handler;
		}
	}

}
