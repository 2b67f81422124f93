namespace Conversion
{
	internal partial class ConversionConstants
	{
		/// <summary>
		/// The size of the largest format structure that the installed ACM drivers report.
		/// </summary>
		private static int CalculateInitialSize()
		{
			int size;
			ThrowIfError(Dalretro.Audio.AcmInterop.acmMetrics(System.IntPtr.Zero,
				Dalretro.Audio.AcmInterop.ACM_METRIC_MAX_SIZE_FORMAT, out size), InvalidFormatMessage);
			return size;
		}
	}//class ConversionConstants
}//namespace Conversion
