namespace iFruitJailbreak
{
	/// <summary>
	/// A collection of SP_HeistCrew texture names used for sending contacts via the phone API.<br />
	/// For use in <c>PhoneAPI.SendContact(sender, icon, content)</c>.
	/// </summary>
	public static class HeistCrewIcon
	{
		/// <summary>
		/// The values use the "HC_N_" prefix. Most members are the three-letter code from the
		/// texture name, while Franklin, Lester, Michael and Trevor use full names.
		/// </summary>
		public const string Arr = "HC_N_ARR";
		/// <summary>
		/// Three-letter members such as Che are used as they stand. The class does not define what
		/// they mean beyond the texture name they hold.
		/// </summary>
		public const string Che = "HC_N_CHE";
		public const string Chr = "HC_N_CHR";
		public const string Dar = "HC_N_DAR";
		public const string Edd = "HC_N_EDD";
		public const string Franklin = "HC_N_FRANKLIN";
		public const string Gan = "HC_N_GAN";
		public const string Get = "HC_N_GET";
		public const string Gus = "HC_N_GUS";
		public const string Hug = "HC_N_HUG";
		public const string Kar = "HC_N_KAR";
		public const string Krm = "HC_N_KRM";
		public const string Lester = "HC_N_LESTER";
		public const string Lif = "HC_N_LIF";
		public const string Michael = "HC_N_MICHAEL";
		public const string Nor = "HC_N_NOR";
		public const string Pac = "HC_N_PAC";
		public const string Pai = "HC_N_PAI";
		public const string Ric = "HC_N_RIC";
		public const string Tal = "HC_N_TAL";
		public const string Trevor = "HC_N_TREVOR";
	}
}
