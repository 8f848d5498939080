/*
 * Holds IR codes as sendir text and reads or rewrites fields of Code1 with regular expressions
 * before sending.
 */
using System.Text.RegularExpressions;

namespace GlobalCacheConfigurator.Models
{
	public class IrData
	{
		/// <summary>
		/// For "sendir,1:1,335,40270,1,69,325,7,4,1256" the groups are 1 "1", 2 "1", 3 "335", 4
		/// "40270", 5 "1", 6 "69" and 7 "325,7,4,1256".
		/// </summary>
		private readonly string pattern = @"^sendir,(.*?):(.*?),(\d+),(\d+),(\d+),(\d+),(.*?)$";

		public string freq
		{
			get
			{
				if (Code1 != null)
				{
					var match = Regex.Match(Code1, pattern);
					if (match.Success)
					{
						return match.Groups[4].Value;
					}
				}

				// Fallback used when Code1 is null or does not match the pattern.
				return "40000";
			}
		}

		public string repeats
		{
			get
			{
				if (Code1 != null)
				{
					var match = Regex.Match(Code1, pattern);
					if (match.Success)
					{
						return match.Groups[5].Value;
					}
				}

				return "1";
			}
		}

		public string Code1 { get; set; }
		public string Code2 { get; set; }

		public string PrepareforSend(int port)
		{
			string pattern = @"(sendir,\d+:)(\d+)(.*)";
			// The module is forced to 1 and the port is replaced: with port 3,
			// "sendir,2:1,335,..." becomes "sendir,1:3,335,...".
			var format = $"sendir,1:{port}$3";

			return Regex.Replace(Code1, pattern, format);
		}


		public string PrepareforSend(int port, int repeat)
		{
			   //sendir,1:1,335,40270,1,69,325,7,4,1256    
			string BasePattern = @"^sendir,(.*?):(.*?),(\d+),(\d+),(\d+),(\d+),(.*?)$";

			var match = Regex.Match(Code1, BasePattern);
			if (match.Success)
			{
				var connector = match.Groups[1].Value;
				var count = match.Groups[3].Value;
				var freq = match.Groups[4].Value;
				var offset = match.Groups[6].Value;
				var rest = match.Groups[7].Value;

				// Keeps the connector and swaps port and repeat: port 2 and repeat 3 give
				// "sendir,1:2,335,40270,3,69,325,7,4,1256".
				return $"sendir,{connector}:{port},{count},{freq},{repeat},{offset},{rest}";
			}

			return Code1;
		}
		
	}
}
