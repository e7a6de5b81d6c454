#region Namespace

using MelviRix.Data.Provider;

#endregion // Namespace

namespace MelviRix.DAQEngine
{
	/// <summary>
	/// SimulationParam
	/// </summary>
	public struct SimulationParam
	{
		/// <summary>
		/// WaveType
		/// </summary>
		public DataProviderGenerator.WaveType WaveType;
		
		/// <summary>
		/// Min
		/// </summary>
		public double Min; 
		
		/// <summary>
		/// Max
		/// </summary>
		public double Max; 
		
		/// <summary>
		/// Period
		/// </summary>
		public double Period;
		
		/// <summary>
		/// SimulationParam
		/// </summary>
		/// <param name="wave"></param>
		/// <param name="min"></param>
		/// <param name="max"></param>
		/// <param name="period"></param>
		public SimulationParam(
			DataProviderGenerator.WaveType wave = DataProviderGenerator.WaveType.Sine,
			double min = -100.0,
			double max = 100.0,
			double period = 10.0
		)
		{
			// With the defaults this is a sine wave from -100.0 to 100.0 with period 10.0; Min and
			// Max are not checked for order.
			WaveType = wave;
			Min = min;
			Max = max;
			Period = period;
		}
	}
}
