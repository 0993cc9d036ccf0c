/*
 * Collects texture names as string constants on one static class, for passing to the phone API's
 * contact call where a dialogue-style picture is wanted. Each value starts with DIA_ followed by
 * uppercase letters, digits and underscores. The members appear in ascending order of their
 * strings, but that order only helps reading, since each const carries its own literal. Being
 * const, each string is compiled into calling assemblies, so a changed value reaches callers only
 * after they are rebuilt.
 */
namespace iFruitJailbreak
{
    /// <summary>
    /// A collection of SP_Dialogue texture names used for sending contacts via the phone API.<br />
    /// For use in <c>PhoneAPI.SendContact(sender, icon, content)</c>.
    /// </summary>
    public static class DialogueIcon
    {
        /// <summary>
        /// ACult yields DIA_ACULT, with the A and CULT joined and no underscore. Ojbb4ACult further
        /// down yields DIA_OJBB4_ACULT, so the same word appears with and without a leading token.
        /// </summary>
        public const string ACult = "DIA_ACULT";
        /// <summary>
        /// Agent14, Lamar, Patricia, Ulp and TaoTranslator also exist on ContactIcon, but with the
        /// CHAR_ prefix. For example, ContactIcon.Lamar is CHAR_LAMAR while DialogueIcon.Lamar is
        /// DIA_LAMAR, so callers must qualify the member with the class they mean.
        /// </summary>
        public const string Agent14 = "DIA_AGENT14";
        public const string Ah1Janitor = "DIA_AH1_JANITOR";
        public const string Ah2Architect = "DIA_AH2_ARCHITECT";
        public const string Alan = "DIA_ALAN";
        public const string Anton = "DIA_ANTON";
        public const string Army = "DIA_ARMY";
        public const string Avery = "DIA_AVERY";
        public const string Avi = "DIA_AVI";
        public const string Avon = "DIA_AVON";
        public const string BankMan = "DIA_BANKMAN";
        public const string BankManager = "DIA_BANKMANAGER";
        public const string Baygor = "DIA_BAYGOR";
        public const string BestMen = "DIA_BESTMEN";
        public const string BikeRental = "DIA_BIKERENTAL";
        public const string Bogdan = "DIA_BOGDAN";
        public const string Brad = "DIA_BRAD";
        public const string CamCrew = "DIA_CAMCREW";
        public const string Car3Actress = "DIA_CAR3_ACTRESS";
        public const string Car3Director = "DIA_CAR3_DIRECTOR";
        public const string Car3Samuel = "DIA_CAR3_SAMUEL";
        public const string Casey = "DIA_CASEY";
        public const string Clifford = "DIA_CLIFFORD";
        public const string ComJane = "DIA_COMJANE";
        public const string Construction = "DIA_CONSTRUCTION";
        public const string Creed = "DIA_CREED";
        public const string Customer = "DIA_CUSTOMER";
        public const string Dealer = "DIA_DEALER";
        public const string Driver = "DIA_DRIVER";
        public const string Ext1Retriever = "DIA_EXT1_RETRIEVER";
        public const string Fib2Mrk = "DIA_FIB2_MRK";
        public const string FinGuru = "DIA_FINGURU";
        public const string Gardener = "DIA_GARDENER";
        public const string Gardening = "DIA_GARDENING";
        public const string GeorginaCheng = "DIA_GEORGINA_CHENG";
        public const string Goon = "DIA_GOON";
        public const string Griff = "DIA_GRIFF";
        public const string Groom = "DIA_GROOM";
        public const string Guido = "DIA_GUIDO";
        /// <summary>
        /// The H4 members keep the digit attached to the prefix: H4EntPilot yields DIA_H4ENTPILOT
        /// with no underscores at all. This differs from members such as Car3Actress, which yields
        /// DIA_CAR3_ACTRESS.
        /// </summary>
        public const string H4EntPilot = "DIA_H4ENTPILOT";
        public const string H4PartyCoupleF1 = "DIA_H4PARTYCOUPLEF1";
        public const string H4PartyCoupleM1 = "DIA_H4PARTYCOUPLEM1";
        public const string H4PartyGuy1 = "DIA_H4PARTYGUY1";
        public const string H4Pilot2 = "DIA_H4PILOT2";
        public const string HeiAgent1 = "DIA_HEIAGENT1";
        public const string HeiBusiness = "DIA_HEIBUSINESS";
        public const string HeiJetski = "DIA_HEIJETSKI";
        public const string Hillbilly = "DIA_HILLBILLY";
        public const string Hooker = "DIA_HOOKER";
        public const string Hostage = "DIA_HOSTAGE";
        public const string Huang = "DIA_HUANG";
        public const string ImpoRage = "DIA_IMPORAGE";
        public const string Informant = "DIA_INFORMANT";
        public const string Janet = "DIA_JANET";
        public const string Jerome = "DIA_JEROME";
        public const string Jesus = "DIA_JESUS";
        public const string JetPilot = "DIA_JETPILOT";
        public const string Jock = "DIA_JOCK";
        public const string JuanRubio = "DIA_JUANRUBIO";
        public const string Karen = "DIA_KAREN";
        public const string Kenneth = "DIA_KENNETH";
        public const string Lamar = "DIA_LAMAR";
        public const string Lenny = "DIA_LENNY";
        public const string Lost = "DIA_LOST";
        public const string LoveFist = "DIA_LOVEFIST";
        public const string Madison = "DIA_MADISON";
        public const string Maid = "DIA_MAID";
        public const string Mani = "DIA_MANI";
        public const string MarkFost = "DIA_MARKFOST";
        public const string Maxim = "DIA_MAXIM";
        public const string MaxSec = "DIA_MAXSEC";
        public const string Melvin = "DIA_MELVIN";
        public const string Met1Stalker = "DIA_MET1_STALKER";
        public const string Mic = "DIA_MIC";
        public const string Migrant = "DIA_MIGRANT";
        public const string MilitaryBum = "DIA_MILITARYBUM";
        public const string Milton = "DIA_MILTON";
        public const string Mime = "DIA_MIME";
        public const string MovieStar = "DIA_MOVIESTAR";
        public const string MrsR = "DIA_MRSR";
        public const string Natalia = "DIA_NATALIA";
        /// <summary>
        /// The four Ojbb members share DIA_OJBB and then take the digit that follows as part of
        /// that token: Ojbb1Trucker yields DIA_OJBB1_TRUCKER. Ojbb3XMech yields DIA_OJBB3_XMECH,
        /// where the capital M in the name has no underscore in the value.
        /// </summary>
        public const string Ojbb1Trucker = "DIA_OJBB1_TRUCKER";
        public const string Ojbb2Biker = "DIA_OJBB2_BIKER";
        public const string Ojbb3XMech = "DIA_OJBB3_XMECH";
        public const string Ojbb4ACult = "DIA_OJBB4_ACULT";
        public const string Patricia = "DIA_PATRICIA";
        public const string Pilot = "DIA_PILOT";
        public const string Police = "DIA_POLICE";
        public const string Popov = "DIA_POPOV";
        public const string PoppyMich = "DIA_POPPYMICH";
        public const string Princess = "DIA_PRINCESS";
        public const string Pro1Clergy = "DIA_PRO1_CLERGY";
        public const string Pro1HostF1 = "DIA_PRO1_HOSTF1";
        public const string Pro1MichaelMask = "DIA_PRO1_MICHAELMASK";
        public const string Pro1TrevorMask = "DIA_PRO1_TREVORMASK";
        public const string Racer = "DIA_RACER";
        public const string Re25Lacey = "DIA_RE25_LACEY";
        /// <summary>
        /// A lowercase letter after the digits in the name becomes uppercase in the value:
        /// Re31aAirport yields DIA_RE31A_AIRPORT. The three Re31 members are separate strings that
        /// differ only in that letter and the word after it.
        /// </summary>
        public const string Re31aAirport = "DIA_RE31A_AIRPORT";
        public const string Re31cHipster = "DIA_RE31C_HIPSTER";
        public const string Re31eBride = "DIA_RE31E_BRIDE";
        public const string Re44bPrisoner = "DIA_RE44B_PRISONER";
        public const string RoccoPelosi = "DIA_ROCCOPELOSI";
        public const string Sas1Hunter = "DIA_SAS1_HUNTER";
        public const string Scientist = "DIA_SCIENTIST";
        public const string Security = "DIA_SECURITY";
        public const string Shop = "DIA_SHOP";
        public const string Sp1Andy = "DIA_SP1_ANDY";
        public const string SssCeleb1 = "DIA_SSSCELEB1";
        public const string Tannoy = "DIA_TANNOY";
        public const string TaoTranslator = "DIA_TAOTRANSLATOR";
        public const string Target = "DIA_TARGET";
        public const string Tennis = "DIA_TENNIS";
        public const string Terry = "DIA_TERRY";
        public const string Thornton = "DIA_THORNTON";
        public const string TomEpsilon = "DIA_TOMEPSILON";
        public const string Ton3Owner = "DIA_TON3_OWNER";
        public const string Tour = "DIA_TOUR";
        public const string Tourist = "DIA_TOURIST";
        public const string TylerDix = "DIA_TYLERDIX";
        public const string Ulp = "DIA_ULP";
        public const string Victim = "DIA_VICTIM";
        public const string Vincent = "DIA_VINCENT";
        public const string Violet = "DIA_VIOLET";
        public const string Willy = "DIA_WILLY";
        public const string Zombie1 = "DIA_ZOMBIE1";
    }
}
