namespace MinoTo.FFmpeg
{
	// Some of these come from a progress encode and or the encode itself
	public class EncodedVideo
	{
		/// <summary>
		/// Success stays false and the strings stay null until assigned.
		/// </summary>
		private string _encodedVideoPath;
		public string EncodedVideoPath
		{
			get { return _encodedVideoPath; }
			set { _encodedVideoPath = value; }
		}

		private string _thumbnail;
		public string ThumbnailPath
		{
			get { return _thumbnail; }
			set { _thumbnail = value; }
		}

		private string _encodLog;
		public string EncodingLog
		{
			get { return _encodLog; }
			set { _encodLog = value; }
		}

		private bool _bSuccess;
		public bool Success
		{
			get { return _bSuccess; }
			set { _bSuccess = value; }
		}
	}
}
