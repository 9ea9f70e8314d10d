/*
 * Records whether a participant in an exchange reads or writes, defaulting to Reader.
 */
namespace MelsaRa.DiskImage.Shared.Logic.Communication
{

	public class DataExchange
	{
		public enum ExchangeType
		{
			Reader,
			Writer
		}
		public ExchangeType Exchange { get; set; }

		public DataExchange(ExchangeType exchangeType = ExchangeType.Reader)
		{
			Exchange = exchangeType;
		}

	}

}
