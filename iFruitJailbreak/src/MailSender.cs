/*
 * Gives names to mail sender ids as int constants, for the sender argument of the phone API's mail
 * call. The values run without gaps from 0 at Mike to 65 at BrotherAdrian, each exactly one more
 * than the member above it, so these names cover the range 0 to 65 and no other int has a name
 * here. Each const number is compiled into callers.
 */
namespace iFruitJailbreak
{
	/// <summary>
	/// A collection of mail sender ids used for sending mails via the phone API.<br />
	/// For use in <c>PhoneAPI.SendMail(sender, subject, message, icon)</c>.
	/// </summary>
	public static class MailSender
	{
		/// <summary>
		/// Each id is written out rather than taken from declaration order, so moving a line
		/// changes no value. Changing a number, however, changes what every rebuilt caller sends.
		/// </summary>
		public const int Mike = 0;
		public const int Franklin = 1;
		public const int Trevor = 2;
		public const int Jimmy = 3;
		public const int Marnie = 4;
		public const int EpsilonStore = 5;
		public const int Maude = 6;
		public const int Lester = 7;
		public const int MazeBank = 8;
		public const int Fleeca = 9;
		public const int BankOfLiberty = 10;
		public const int LegendaryMotorsportSales = 11;
		public const int ElitasSales = 12;
		public const int CacheAndCarry = 13;
		public const int DockTease = 14;
		public const int Lsc = 15;
		public const int AmmuNation = 16;
		public const int ChristianFeltz = 17;
		public const int PaigeHarris = 18;
		public const int LosSantosTouristInfo = 19;
		public const int RickieLuckens = 20;
		public const int MinotaurPropertyManagement = 21;
		public const int SaeedaKadam = 22;
		public const int VanillaUnicorn = 23;
		public const int DrIsiahFriedlander = 24;
		public const int Traceyheartstealer = 25;
		public const int DaveNorton = 26;
		public const int AmandaDeSanta = 27;
		public const int DonaldPercival = 28;
		public const int Ron = 29;
		public const int TanishaMarks = 30;
		public const int Denise = 31;
		public const int LamarDavis = 32;
		public const int Brad = 33;
		public const int PatriciaMadrazo = 34;
		public const int EileenHaworth = 35;
		/// <summary>
		/// SaeedaKadam36 and DockTease64 carry their own id as a suffix, which keeps them distinct
		/// from SaeedaKadam (22) and DockTease (14). The paired members hold different ids, so they
		/// cannot be used interchangeably.
		/// </summary>
		public const int SaeedaKadam36 = 36;
		public const int GrayNicholson = 37;
		public const int Nigel = 38;
		public const int Hookies = 39;
		public const int TowingImpound = 40;
		public const int DowntownCabCo = 41;
		public const int McKenzieFieldHangar = 42;
		public const int SonarCollectionsDock = 43;
		public const int LosSantosCustoms = 44;
		public const int CinemaDoppler = 45;
		public const int TenCentTheater = 46;
		public const int TivoliCinema = 47;
		public const int LosSantosGolfClub = 48;
		public const int CarScrapYard = 49;
		public const int SmokeOnTheWater = 50;
		public const int TequiLaLa = 51;
		public const int Pitchers = 52;
		public const int TheHenHouse = 53;
		public const int PedalAndMetalSales = 54;
		public const int SsaSuperAutosSales = 55;
		public const int HushSmush = 56;
		public const int Foxymama21 = 57;
		public const int Altarego12 = 58;
		public const int BadKitty11 = 59;
		public const int _7yearbitch = 60;
		public const int Froggy69 = 61;
		public const int Misscuddles = 62;
		public const int OffRoadEvents = 63;
		public const int DockTease64 = 64;
		public const int BrotherAdrian = 65;
	}
}
