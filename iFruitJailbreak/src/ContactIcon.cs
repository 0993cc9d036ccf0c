/*
 * Collects texture names as string constants on one static class, so that code sending a contact
 * through the phone API can pass a named member instead of typing the texture string. No code runs
 * here. Each member is a compile-time const, so the compiler copies its string into every calling
 * assembly, and a changed value reaches a caller only after that caller is rebuilt. Every value
 * starts with CHAR_ and goes on in uppercase letters, digits and underscores. Each member carries
 * its own literal, so moving, adding or removing declarations never changes another member's
 * value.
 */
namespace iFruitJailbreak
{
    /// <summary>
    /// A collection of SP-CHARCONT textures used for sending contacts via the phone API.<br />
    /// For use in <c>PhoneAPI.SendContact(sender, icon, content)</c>.
    /// </summary>
    public static class ContactIcon
    {
        /// <summary>
        /// Default yields CHAR_DEFAULT, which is a different string from HumanDefault
        /// (CHAR_HUMANDEFAULT) further down. Choosing one where the other was meant names a
        /// different texture, even though both member names contain Default.
        /// </summary>
        public const string Default = "CHAR_DEFAULT";
        public const string Michael = "CHAR_MICHAEL";
        public const string Trevor = "CHAR_TREVOR";
        public const string Franklin = "CHAR_FRANKLIN";
        public const string Castro = "CHAR_CASTRO";
        public const string Arthur = "CHAR_ARTHUR";
        public const string Lester = "CHAR_LESTER";
        /// <summary>
        /// Member names are mostly the value's words after CHAR_ written in PascalCase. For
        /// example, StripperJuliet splits into STRIPPER and JULIET, which gives
        /// CHAR_STRIPPER_JULIET. This member and the seven after it share the CHAR_STRIPPER_ prefix
        /// and differ only in the last word, so a typo in that word names another string.
        /// </summary>
        public const string StripperJuliet = "CHAR_STRIPPER_JULIET";
        public const string StripperNikki = "CHAR_STRIPPER_NIKKI";
        public const string StripperChastity = "CHAR_STRIPPER_CHASTITY";
        public const string StripperCheetah = "CHAR_STRIPPER_CHEETAH";
        public const string StripperSapphire = "CHAR_STRIPPER_SAPPHIRE";
        public const string StripperInfernus = "CHAR_STRIPPER_INFERNUS";
        public const string StripperFufu = "CHAR_STRIPPER_FUFU";
        public const string StripperPeach = "CHAR_STRIPPER_PEACH";
        public const string BrokenDownGirl = "CHAR_BROKEN_DOWN_GIRL";
        public const string TaxiLiz = "CHAR_TAXI_LIZ";
        public const string Stretch = "CHAR_STRETCH";
        public const string Ortega = "CHAR_ORTEGA";
        public const string Jimmy = "CHAR_JIMMY";
        public const string Tracey = "CHAR_TRACEY";
        public const string Amanda = "CHAR_AMANDA";
        public const string Simeon = "CHAR_SIMEON";
        public const string Lamar = "CHAR_LAMAR";
        public const string Ron = "CHAR_RON";
        /// <summary>
        /// The name-to-value rule is not mechanical. DetonateBomb yields CHAR_DETONATEBOMB with no
        /// underscore between the two words, and Call911 yields CHAR_CALL911 with the digits glued
        /// on. When adding a member, copy the exact string rather than rebuilding it from the
        /// PascalCase name.
        /// </summary>
        public const string DetonateBomb = "CHAR_DETONATEBOMB";
        public const string Call911 = "CHAR_CALL911";
        public const string Cheng = "CHAR_CHENG";
        public const string Steve = "CHAR_STEVE";
        public const string Wade = "CHAR_WADE";
        public const string TennisCoach = "CHAR_TENNIS_COACH";
        public const string Solomon = "CHAR_SOLOMON";
        public const string Lazlow = "CHAR_LAZLOW";
        public const string EstateAgent = "CHAR_ESTATE_AGENT";
        public const string DomesticGirl = "CHAR_DOMESTIC_GIRL";
        public const string HitcherGirl = "CHAR_HITCHER_GIRL";
        public const string Devin = "CHAR_DEVIN";
        public const string Dave = "CHAR_DAVE";
        public const string Martin = "CHAR_MARTIN";
        public const string Floyd = "CHAR_FLOYD";
        public const string GayMilitary = "CHAR_GAYMILITARY";
        public const string Barry = "CHAR_BARRY";
        public const string Beverly = "CHAR_BEVERLY";
        public const string Dale = "CHAR_DALE";
        public const string Dom = "CHAR_DOM";
        public const string Joe = "CHAR_JOE";
        public const string Josef = "CHAR_JOSEF";
        public const string Josh = "CHAR_JOSH";
        public const string Magenta = "CHAR_MAGENTA";
        public const string Manuel = "CHAR_MANUEL";
        /// <summary>
        /// JimmyBoston (CHAR_JIMMY_BOSTON) and Jimmy (CHAR_JIMMY) above are two separate strings. A
        /// name that extends another member's name therefore does not produce a variant of the same
        /// value.
        /// </summary>
        public const string JimmyBoston = "CHAR_JIMMY_BOSTON";
        public const string MaryAnn = "CHAR_MARY_ANN";
        public const string MrsA = "CHAR_MRS_A";
        public const string MrsB = "CHAR_MRS_B";
        public const string MrsThornhill = "CHAR_MRS_THORNHILL";
        public const string Nigel = "CHAR_NIGEL";
        public const string Oscar = "CHAR_OSCAR";
        public const string Cris = "CHAR_CRIS";
        public const string Hunter = "CHAR_HUNTER";
        public const string Sasquatch = "CHAR_SASQUATCH";
        public const string Ashley = "CHAR_ASHLEY";
        public const string Andreas = "CHAR_ANDREAS";
        public const string TowTonya = "CHAR_TOW_TONYA";
        public const string LsTouristBoard = "CHAR_LS_TOURIST_BOARD";
        public const string SocialClub = "CHAR_SOCIAL_CLUB";
        public const string Mechanic = "CHAR_MECHANIC";
        /// <summary>
        /// In ONeil the capital N has no underscore in the value, which is CHAR_ONEIL. This is
        /// another case where the casing of the name does not show where underscores fall in the
        /// string.
        /// </summary>
        public const string ONeil = "CHAR_ONEIL";
        public const string Patricia = "CHAR_PATRICIA";
        public const string Rickie = "CHAR_RICKIE";
        public const string Tanisha = "CHAR_TANISHA";
        public const string Chef = "CHAR_CHEF";
        public const string Chop = "CHAR_CHOP";
        public const string Denise = "CHAR_DENISE";
        public const string Molly = "CHAR_MOLLY";
        /// <summary>
        /// The Conf members keep the value's short words exactly as written: SteveMikeConf yields
        /// CHAR_STEVE_MIKE_CONF. AllPlayersConf, LestFrankConf, LestMikeConf and FrankImaniConf
        /// further down follow the same shape, so their strings all end in _CONF.
        /// </summary>
        public const string SteveMikeConf = "CHAR_STEVE_MIKE_CONF";
        public const string SteveTrevConf = "CHAR_STEVE_TREV_CONF";
        public const string FrankTrevConf = "CHAR_FRANK_TREV_CONF";
        public const string MikeFrankConf = "CHAR_MIKE_FRANK_CONF";
        public const string MikeTrevConf = "CHAR_MIKE_TREV_CONF";
        public const string Taxi = "CHAR_TAXI";
        public const string ChengSr = "CHAR_CHENGSR";
        public const string AllPlayersConf = "CHAR_ALL_PLAYERS_CONF";
        public const string DrFriedlander = "CHAR_DR_FRIEDLANDER";
        public const string Dreyfuss = "CHAR_DREYFUSS";
        public const string Omega = "CHAR_OMEGA";
        public const string GangApp = "CHAR_GANGAPP";
        public const string AlphaMailCouriers = "CHAR_ALPHA_MAIL_COURIERS";
        /// <summary>
        /// Carsite4 comes before Carsite3, and Carsite2 and Carsite appear much later. Each value
        /// is its own literal, so this order carries no meaning, and a missing number in such a run
        /// does not shift the others.
        /// </summary>
        public const string Carsite4 = "CHAR_CARSITE4";
        public const string Paige = "CHAR_PAIGE";
        public const string Carsite3 = "CHAR_CARSITE3";
        public const string Malc = "CHAR_MALC";
        /// <summary>
        /// Ljt yields CHAR_LJT. Short names like this one, Tw and Kdj are the value's letters in
        /// PascalCase and stand as they are.
        /// </summary>
        public const string Ljt = "CHAR_LJT";
        public const string BobcatSecurity = "CHAR_BOBCAT_SECURITY";
        public const string Bryony = "CHAR_BRYONY";
        public const string CasinoManager = "CHAR_CASINO_MANAGER";
        public const string Tom = "CHAR_TOM";
        public const string Casino = "CHAR_CASINO";
        public const string Tw = "CHAR_TW";
        public const string AirMech = "CHAR_AIRMECH";
        public const string ComicStore = "CHAR_COMIC_STORE";
        public const string Cook = "CHAR_COOK";
        public const string ProgressHub = "CHAR_PROGRESS_HUB";
        public const string Dax = "CHAR_DAX";
        public const string Ary = "CHAR_ARY";
        public const string LsCustoms = "CHAR_LS_CUSTOMS";
        public const string Marnie = "CHAR_MARNIE";
        public const string LesterDeathwish = "CHAR_LESTER_DEATHWISH";
        public const string DialASub = "CHAR_DIAL_A_SUB";
        public const string GunCar = "CHAR_GUN_CAR";
        public const string ChatCall = "CHAR_CHAT_CALL";
        public const string Ammunation = "CHAR_AMMUNATION";
        public const string Antonia = "CHAR_ANTONIA";
        public const string FilmNoir = "CHAR_FILMNOIR";
        public const string ActingUp = "CHAR_ACTING_UP";
        public const string Maude = "CHAR_MAUDE";
        public const string Hao = "CHAR_HAO";
        public const string PegasusDelivery = "CHAR_PEGASUS_DELIVERY";
        public const string PropertyTaxiLot = "CHAR_PROPERTY_TAXI_LOT";
        /// <summary>
        /// The Property members put PROPERTY_ before the place words. For example,
        /// PropertyCinemaVinewood yields CHAR_PROPERTY_CINEMA_VINEWOOD. The PropertyBar members are
        /// split into two blocks, this one and a longer one near the end, yet they all share the
        /// CHAR_PROPERTY_BAR_ prefix.
        /// </summary>
        public const string PropertyCinemaVinewood = "CHAR_PROPERTY_CINEMA_VINEWOOD";
        public const string PropertyCinemaDowntown = "CHAR_PROPERTY_CINEMA_DOWNTOWN";
        public const string PropertyCinemaMorningwood = "CHAR_PROPERTY_CINEMA_MORNINGWOOD";
        public const string PropertyCarScrapYard = "CHAR_PROPERTY_CAR_SCRAP_YARD";
        public const string PropertyWeedShop = "CHAR_PROPERTY_WEED_SHOP";
        public const string PropertyBarTequilala = "CHAR_PROPERTY_BAR_TEQUILALA";
        public const string PropertyBarPitchers = "CHAR_PROPERTY_BAR_PITCHERS";
        public const string PropertyBarHenHouse = "CHAR_PROPERTY_BAR_HEN_HOUSE";
        public const string PropertyBarHookies = "CHAR_PROPERTY_BAR_HOOKIES";
        public const string Minotaur = "CHAR_MINOTAUR";
        public const string PropertyGolfClub = "CHAR_PROPERTY_GOLF_CLUB";
        public const string PropertyCarModShop = "CHAR_PROPERTY_CAR_MOD_SHOP";
        public const string PropertyTowingImpound = "CHAR_PROPERTY_TOWING_IMPOUND";
        public const string PropertyArmsTrafficking = "CHAR_PROPERTY_ARMS_TRAFFICKING";
        public const string PropertySonarCollections = "CHAR_PROPERTY_SONAR_COLLECTIONS";
        public const string LifeInvader = "CHAR_LIFEINVADER";
        public const string Abigail = "CHAR_ABIGAIL";
        public const string Blimp = "CHAR_BLIMP";
        public const string Saeeda = "CHAR_SAEEDA";
        public const string LestFrankConf = "CHAR_LEST_FRANK_CONF";
        public const string LestMikeConf = "CHAR_LEST_MIKE_CONF";
        public const string MonkeyMan = "CHAR_MONKEY_MAN";
        public const string Noir = "CHAR_NOIR";
        /// <summary>
        /// Blimp2 yields CHAR_BLIMP2 with the digit attached to the word. Names whose numbers sit
        /// in their own token keep the underscore, as in Sm25Faber, which yields CHAR_SM25_FABER,
        /// so digits do not tell you where underscores go.
        /// </summary>
        public const string Blimp2 = "CHAR_BLIMP2";
        public const string Sm25Faber = "CHAR_SM25_FABER";
        public const string Xm25FakeAvi = "CHAR_XM25_FAKEAVI";
        public const string LosSantosFire = "CHAR_LOS_SANTOS_FIRE";
        public const string FrankImaniConf = "CHAR_FRANK_IMANI_CONF";
        public const string FixFranklin = "CHAR_FIXFRANKLIN";
        public const string GhostsExposedParanormalInvestigators = "CHAR_GHOSTS_EXPOSED_PARANORMAL_INVESTIGATORS";
        public const string GruppeSechsSecurity = "CHAR_GRUPPE_SECHS_SECURITY";
        public const string Imani = "CHAR_IMANI";
        public const string Jamal = "CHAR_JAMAL";
        public const string S24Jenette = "CHAR_S24_JENETTE";
        public const string Jodi = "CHAR_JODI";
        public const string JunkJump = "CHAR_JUNK_JUMP";
        public const string Kdj = "CHAR_KDJ";
        public const string Keinemusik = "CHAR_KEINEMUSIK";
        public const string LsCarMeet = "CHAR_LS_CAR_MEET";
        public const string LosSantosMeteor = "CHAR_LOS_SANTOS_METEOR";
        public const string Wboss1 = "CHAR_WBOSS1";
        public const string Sum2FeedLuxuryAutos = "CHAR_SUM2_FEED_LUXURY_AUTOS";
        public const string MansionAiF = "CHAR_MANSION_AI_F";
        public const string MansionAiM = "CHAR_MANSION_AI_M";
        public const string MansionAiG = "CHAR_MANSION_AI_G";
        public const string Marcel = "CHAR_MARCEL";
        public const string BankMaze = "CHAR_BANK_MAZE";
        public const string MedicalCourier = "CHAR_MEDICAL_COURIER";
        public const string MiguelMadroza = "CHAR_MIGUEL_MADROZA";
        public const string Isldj4 = "CHAR_ISLDJ4";
        /// <summary>
        /// A leading Mp maps to MP_ in the value: MpBikerBoss yields CHAR_MP_BIKER_BOSS. Stretch
        /// (CHAR_STRETCH) and MpStretch (CHAR_MP_STRETCH) therefore name two distinct strings and
        /// cannot be swapped.
        /// </summary>
        public const string MpBikerBoss = "CHAR_MP_BIKER_BOSS";
        public const string MpFamBoss = "CHAR_MP_FAM_BOSS";
        public const string MpMexBoss = "CHAR_MP_MEX_BOSS";
        public const string MpProfBoss = "CHAR_MP_PROF_BOSS";
        public const string Agent14 = "CHAR_AGENT14";
        public const string MpStretch = "CHAR_MP_STRETCH";
        public const string MpProstitute = "CHAR_MP_PROSTITUTE";
        public const string MpFmContact = "CHAR_MP_FM_CONTACT";
        public const string MpBrucie = "CHAR_MP_BRUCIE";
        public const string MpMerryweather = "CHAR_MP_MERRYWEATHER";
        public const string MpStripclubPr = "CHAR_MP_STRIPCLUB_PR";
        public const string MpMorsMutual = "CHAR_MP_MORS_MUTUAL";
        public const string MpGerald = "CHAR_MP_GERALD";
        /// <summary>
        /// Carsite2 (CHAR_CARSITE2) and Carsite (CHAR_CARSITE) are separate strings. The unsuffixed
        /// member is not the same value as any numbered one, and the same holds for Boatsite and
        /// Boatsite2.
        /// </summary>
        public const string Carsite2 = "CHAR_CARSITE2";
        public const string Boatsite = "CHAR_BOATSITE";
        public const string Carsite = "CHAR_CARSITE";
        public const string Milsite = "CHAR_MILSITE";
        public const string Bikesite = "CHAR_BIKESITE";
        public const string Planesite = "CHAR_PLANESITE";
        public const string HumanDefault = "CHAR_HUMANDEFAULT";
        public const string EnglishDave = "CHAR_ENGLISH_DAVE";
        /// <summary>
        /// Lazlow2 and Oscar2 each have their own string, with the 2 glued on. They are different
        /// from Lazlow (CHAR_LAZLOW) and Oscar (CHAR_OSCAR) declared earlier.
        /// </summary>
        public const string Lazlow2 = "CHAR_LAZLOW2";
        public const string TonyPrince = "CHAR_TONY_PRINCE";
        public const string Oscar2 = "CHAR_OSCAR2";
        public const string PaMale = "CHAR_PA_MALE";
        public const string PaFemale = "CHAR_PA_FEMALE";
        public const string Pavel = "CHAR_PAVEL";
        public const string PrixLuxury = "CHAR_PRIX_LUXURY";
        public const string Sum2FeedPremiumDeluxe = "CHAR_SUM2_FEED_PREMIUM_DELUXE";
        public const string PizzaDelivery = "CHAR_PIZZA_DELIVERY";
        public const string Sm25Raf = "CHAR_SM25_RAF";
        public const string PilotRooster = "CHAR_PILOTROOSTER";
        public const string GtaPlusGarage = "CHAR_GTA_PLUS_GARAGE";
        public const string Sessanta = "CHAR_SESSANTA";
        public const string Sindy = "CHAR_SINDY";
        public const string StillSlipping = "CHAR_STILL_SLIPPING";
        public const string Tanner = "CHAR_TANNER";
        public const string Ulp = "CHAR_ULP";
        public const string VincentXm4 = "CHAR_VINCENTXM4";
        public const string Wendy = "CHAR_WENDY";
        public const string WestCoastClassics = "CHAR_WEST_COAST_CLASSICS";
        public const string Boatsite2 = "CHAR_BOATSITE2";
        public const string Yohan = "CHAR_YOHAN";
        public const string Yusuf = "CHAR_YUSUF";
        public const string S24Maude = "CHAR_S24_MAUDE";
        public const string BankBol = "CHAR_BANK_BOL";
        public const string BankFleeca = "CHAR_BANK_FLEECA";
        /// <summary>
        /// BlankEntry and Blocked are ordinary members like the rest. Their values are the
        /// CHAR_-prefixed strings shown, not empty strings or nulls.
        /// </summary>
        public const string BlankEntry = "CHAR_BLANK_ENTRY";
        public const string Blocked = "CHAR_BLOCKED";
        public const string Bugstars = "CHAR_BUGSTARS";
        public const string DetonatePhone = "CHAR_DETONATEPHONE";
        public const string Epsilon = "CHAR_EPSILON";
        public const string Facebook = "CHAR_FACEBOOK";
        public const string MpArmyContact = "CHAR_MP_ARMY_CONTACT";
        public const string MpBikerMechanic = "CHAR_MP_BIKER_MECHANIC";
        public const string MpDetonatePhone = "CHAR_MP_DETONATEPHONE";
        public const string MpFibContact = "CHAR_MP_FIB_CONTACT";
        public const string MpJulio = "CHAR_MP_JULIO";
        public const string MpMechanic = "CHAR_MP_MECHANIC";
        public const string MpMexDocks = "CHAR_MP_MEX_DOCKS";
        public const string MpMexLt = "CHAR_MP_MEX_LT";
        public const string MpRayLavoy = "CHAR_MP_RAY_LAVOY";
        public const string MpRoberto = "CHAR_MP_ROBERTO";
        public const string MpSnitch = "CHAR_MP_SNITCH";
        public const string Multiplayer = "CHAR_MULTIPLAYER";
        /// <summary>
        /// This is the second PropertyBar block. Like PropertyBarTequilala and the others earlier,
        /// each value starts with CHAR_PROPERTY_BAR_, so a prefix test on that string matches
        /// members from both blocks.
        /// </summary>
        public const string PropertyBarAirport = "CHAR_PROPERTY_BAR_AIRPORT";
        public const string PropertyBarBayview = "CHAR_PROPERTY_BAR_BAYVIEW";
        public const string PropertyBarCafeRojo = "CHAR_PROPERTY_BAR_CAFE_ROJO";
        public const string PropertyBarCockotoos = "CHAR_PROPERTY_BAR_COCKOTOOS";
        public const string PropertyBarEclipse = "CHAR_PROPERTY_BAR_ECLIPSE";
        public const string PropertyBarFes = "CHAR_PROPERTY_BAR_FES";
        public const string PropertyBarHiMen = "CHAR_PROPERTY_BAR_HI_MEN";
        public const string PropertyBarIrish = "CHAR_PROPERTY_BAR_IRISH";
        public const string PropertyBarLesBianco = "CHAR_PROPERTY_BAR_LES_BIANCO";
        public const string PropertyBarMirrorPark = "CHAR_PROPERTY_BAR_MIRROR_PARK";
        public const string PropertyBarSingletons = "CHAR_PROPERTY_BAR_SINGLETONS";
        public const string PropertyBarUnbranded = "CHAR_PROPERTY_BAR_UNBRANDED";
        public const string PropertyPlaneScrapYard = "CHAR_PROPERTY_PLANE_SCRAP_YARD";
        public const string TaoTranslator = "CHAR_TAOTRANSLATOR";
        /// <summary>
        /// This is the last member. A new one can go anywhere in the class, because no value
        /// depends on where it is declared, only on its own literal.
        /// </summary>
        public const string Youtube = "CHAR_YOUTUBE";
    }
}
