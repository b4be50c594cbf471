/*
 * Gives parameterless access to a run of table entries, one getter per index from 904 through
 * 1024. Each getter reads Cache at its own index and returns that value when it is not null. Only
 * when the entry is null does it call DecodeString, passing the same index and two integers fixed
 * in the source. No getter calls another, and each touches only its own Cache index, so they can
 * be called in any order and as often as needed. Across the getters the second and third arguments
 * form an unbroken arithmetic chain, traced in the comments below.
 */
namespace App.Resources {
    internal partial class StringTable {
        /// <summary>
        /// The null-coalescing operator makes DecodeString run only when Cache[904] is null.
        /// Whatever DecodeString returns, null included, goes straight back to the caller, because
        /// this line neither tests nor stores it. The first argument repeats the Cache subscript,
        /// and that pairing holds on every line in the block. The chain starts here: 16582 + 34 =
        /// 16616, which is exactly the second argument of GetString905.
        /// </summary>
        public static string GetString904() { return Cache[904] ?? DecodeString(904, 16582, 34); }
        public static string GetString905() { return Cache[905] ?? DecodeString(905, 16616, 51); }
        public static string GetString906() { return Cache[906] ?? DecodeString(906, 16667, 21); }
        /// <summary>
        /// At 2440 this third argument is the largest in the block, yet the chain is unchanged.
        /// 16688 + 2440 = 19128, the second argument of GetString908. Changing any third argument
        /// breaks the chain for every later line unless each following second argument shifts by
        /// the same amount.
        /// </summary>
        public static string GetString907() { return Cache[907] ?? DecodeString(907, 16688, 2440); }
        public static string GetString908() { return Cache[908] ?? DecodeString(908, 19128, 9); }
        public static string GetString909() { return Cache[909] ?? DecodeString(909, 19137, 6); }
        public static string GetString910() { return Cache[910] ?? DecodeString(910, 19143, 72); }
        public static string GetString911() { return Cache[911] ?? DecodeString(911, 19215, 6); }
        public static string GetString912() { return Cache[912] ?? DecodeString(912, 19221, 9); }
        /// <summary>
        /// The chain holds across a mid-sized value as well. 19230 + 63 = 19293 feeds GetString914,
        /// so each second argument can be checked by adding the line above's second and third
        /// arguments.
        /// </summary>
        public static string GetString913() { return Cache[913] ?? DecodeString(913, 19230, 63); }
        public static string GetString914() { return Cache[914] ?? DecodeString(914, 19293, 7); }
        public static string GetString915() { return Cache[915] ?? DecodeString(915, 19300, 24); }
        public static string GetString916() { return Cache[916] ?? DecodeString(916, 19324, 6); }
        public static string GetString917() { return Cache[917] ?? DecodeString(917, 19330, 8); }
        public static string GetString918() { return Cache[918] ?? DecodeString(918, 19338, 8); }
        public static string GetString919() { return Cache[919] ?? DecodeString(919, 19346, 7); }
        public static string GetString920() { return Cache[920] ?? DecodeString(920, 19353, 7); }
        public static string GetString921() { return Cache[921] ?? DecodeString(921, 19360, 18); }
        public static string GetString922() { return Cache[922] ?? DecodeString(922, 19378, 24); }
        public static string GetString923() { return Cache[923] ?? DecodeString(923, 19402, 14); }
        public static string GetString924() { return Cache[924] ?? DecodeString(924, 19416, 48); }
        public static string GetString925() { return Cache[925] ?? DecodeString(925, 19464, 39); }
        public static string GetString926() { return Cache[926] ?? DecodeString(926, 19503, 30); }
        public static string GetString927() { return Cache[927] ?? DecodeString(927, 19533, 14); }
        public static string GetString928() { return Cache[928] ?? DecodeString(928, 19547, 57); }
        public static string GetString929() { return Cache[929] ?? DecodeString(929, 19604, 34); }
        public static string GetString930() { return Cache[930] ?? DecodeString(930, 19638, 39); }
        public static string GetString931() { return Cache[931] ?? DecodeString(931, 19677, 48); }
        public static string GetString932() { return Cache[932] ?? DecodeString(932, 19725, 36); }
        public static string GetString933() { return Cache[933] ?? DecodeString(933, 19761, 12); }
        public static string GetString934() { return Cache[934] ?? DecodeString(934, 19773, 19); }
        public static string GetString935() { return Cache[935] ?? DecodeString(935, 19792, 10); }
        public static string GetString936() { return Cache[936] ?? DecodeString(936, 19802, 57); }
        /// <summary>
        /// GetString936 and GetString937 share the third argument 57, but their second arguments
        /// differ: 19802 and 19859 = 19802 + 57. So equal third arguments do not make two lines
        /// collide, as long as the chain is kept.
        /// </summary>
        public static string GetString937() { return Cache[937] ?? DecodeString(937, 19859, 57); }
        public static string GetString938() { return Cache[938] ?? DecodeString(938, 19916, 22); }
        public static string GetString939() { return Cache[939] ?? DecodeString(939, 19938, 8); }
        public static string GetString940() { return Cache[940] ?? DecodeString(940, 19946, 17); }
        public static string GetString941() { return Cache[941] ?? DecodeString(941, 19963, 15); }
        public static string GetString942() { return Cache[942] ?? DecodeString(942, 19978, 21); }
        public static string GetString943() { return Cache[943] ?? DecodeString(943, 19999, 33); }
        public static string GetString944() { return Cache[944] ?? DecodeString(944, 20032, 63); }
        /// <summary>
        /// The third argument 5 is among the smallest here, and the rule is the same. 20095 + 5 =
        /// 20100 is the second argument of GetString946.
        /// </summary>
        public static string GetString945() { return Cache[945] ?? DecodeString(945, 20095, 5); }
        public static string GetString946() { return Cache[946] ?? DecodeString(946, 20100, 16); }
        public static string GetString947() { return Cache[947] ?? DecodeString(947, 20116, 9); }
        public static string GetString948() { return Cache[948] ?? DecodeString(948, 20125, 15); }
        public static string GetString949() { return Cache[949] ?? DecodeString(949, 20140, 17); }
        public static string GetString950() { return Cache[950] ?? DecodeString(950, 20157, 8); }
        public static string GetString951() { return Cache[951] ?? DecodeString(951, 20165, 17); }
        public static string GetString952() { return Cache[952] ?? DecodeString(952, 20182, 47); }
        public static string GetString953() { return Cache[953] ?? DecodeString(953, 20229, 22); }
        public static string GetString954() { return Cache[954] ?? DecodeString(954, 20251, 55); }
        public static string GetString955() { return Cache[955] ?? DecodeString(955, 20306, 13); }
        public static string GetString956() { return Cache[956] ?? DecodeString(956, 20319, 17); }
        public static string GetString957() { return Cache[957] ?? DecodeString(957, 20336, 16); }
        public static string GetString958() { return Cache[958] ?? DecodeString(958, 20352, 12); }
        public static string GetString959() { return Cache[959] ?? DecodeString(959, 20364, 9); }
        public static string GetString960() { return Cache[960] ?? DecodeString(960, 20373, 24); }
        public static string GetString961() { return Cache[961] ?? DecodeString(961, 20397, 10); }
        public static string GetString962() { return Cache[962] ?? DecodeString(962, 20407, 8); }
        public static string GetString963() { return Cache[963] ?? DecodeString(963, 20415, 33); }
        public static string GetString964() { return Cache[964] ?? DecodeString(964, 20448, 11); }
        public static string GetString965() { return Cache[965] ?? DecodeString(965, 20459, 5); }
        public static string GetString966() { return Cache[966] ?? DecodeString(966, 20464, 19); }
        public static string GetString967() { return Cache[967] ?? DecodeString(967, 20483, 13); }
        /// <summary>
        /// 20496 + 133 = 20629 carries the chain into GetString969. Third arguments are not ordered
        /// by size, so the next line's value cannot be guessed from this one; only the sum carries
        /// over.
        /// </summary>
        public static string GetString968() { return Cache[968] ?? DecodeString(968, 20496, 133); }
        public static string GetString969() { return Cache[969] ?? DecodeString(969, 20629, 25); }
        public static string GetString970() { return Cache[970] ?? DecodeString(970, 20654, 23); }
        public static string GetString971() { return Cache[971] ?? DecodeString(971, 20677, 51); }
        public static string GetString972() { return Cache[972] ?? DecodeString(972, 20728, 57); }
        /// <summary>
        /// This second-largest third argument moves the chain furthest after GetString907. 20785 +
        /// 1455 = 22240 is the second argument of GetString974, whose own third argument is only 4.
        /// </summary>
        public static string GetString973() { return Cache[973] ?? DecodeString(973, 20785, 1455); }
        public static string GetString974() { return Cache[974] ?? DecodeString(974, 22240, 4); }
        public static string GetString975() { return Cache[975] ?? DecodeString(975, 22244, 66); }
        public static string GetString976() { return Cache[976] ?? DecodeString(976, 22310, 4); }
        public static string GetString977() { return Cache[977] ?? DecodeString(977, 22314, 51); }
        public static string GetString978() { return Cache[978] ?? DecodeString(978, 22365, 9); }
        public static string GetString979() { return Cache[979] ?? DecodeString(979, 22374, 36); }
        public static string GetString980() { return Cache[980] ?? DecodeString(980, 22410, 9); }
        public static string GetString981() { return Cache[981] ?? DecodeString(981, 22419, 51); }
        public static string GetString982() { return Cache[982] ?? DecodeString(982, 22470, 8); }
        public static string GetString983() { return Cache[983] ?? DecodeString(983, 22478, 30); }
        /// <summary>
        /// 22508 + 393 = 22901 is the second argument of GetString985, which in turn adds 120 to
        /// reach 23021.
        /// </summary>
        public static string GetString984() { return Cache[984] ?? DecodeString(984, 22508, 393); }
        public static string GetString985() { return Cache[985] ?? DecodeString(985, 22901, 120); }
        /// <summary>
        /// The smallest third argument in the block is 3. 23021 + 3 = 23024 feeds GetString987,
        /// showing the chain advances even by tiny steps.
        /// </summary>
        public static string GetString986() { return Cache[986] ?? DecodeString(986, 23021, 3); }
        public static string GetString987() { return Cache[987] ?? DecodeString(987, 23024, 7); }
        public static string GetString988() { return Cache[988] ?? DecodeString(988, 23031, 11); }
        public static string GetString989() { return Cache[989] ?? DecodeString(989, 23042, 11); }
        public static string GetString990() { return Cache[990] ?? DecodeString(990, 23053, 57); }
        public static string GetString991() { return Cache[991] ?? DecodeString(991, 23110, 36); }
        public static string GetString992() { return Cache[992] ?? DecodeString(992, 23146, 17); }
        public static string GetString993() { return Cache[993] ?? DecodeString(993, 23163, 17); }
        public static string GetString994() { return Cache[994] ?? DecodeString(994, 23180, 4); }
        public static string GetString995() { return Cache[995] ?? DecodeString(995, 23184, 14); }
        public static string GetString996() { return Cache[996] ?? DecodeString(996, 23198, 30); }
        public static string GetString997() { return Cache[997] ?? DecodeString(997, 23228, 51); }
        public static string GetString998() { return Cache[998] ?? DecodeString(998, 23279, 30); }
        public static string GetString999() { return Cache[999] ?? DecodeString(999, 23309, 69); }
        /// <summary>
        /// The index crosses into four digits here, and the method name, the Cache subscript and
        /// the first argument still agree on 1000. 23378 + 33 = 23411 feeds GetString1001.
        /// </summary>
        public static string GetString1000() { return Cache[1000] ?? DecodeString(1000, 23378, 33); }
        public static string GetString1001() { return Cache[1001] ?? DecodeString(1001, 23411, 7); }
        public static string GetString1002() { return Cache[1002] ?? DecodeString(1002, 23418, 45); }
        public static string GetString1003() { return Cache[1003] ?? DecodeString(1003, 23463, 82); }
        /// <summary>
        /// Two larger third arguments follow each other here. 23545 + 216 = 23761 feeds
        /// GetString1005, and 23761 + 226 = 23987 feeds GetString1006.
        /// </summary>
        public static string GetString1004() { return Cache[1004] ?? DecodeString(1004, 23545, 216); }
        public static string GetString1005() { return Cache[1005] ?? DecodeString(1005, 23761, 226); }
        public static string GetString1006() { return Cache[1006] ?? DecodeString(1006, 23987, 26); }
        public static string GetString1007() { return Cache[1007] ?? DecodeString(1007, 24013, 16); }
        public static string GetString1008() { return Cache[1008] ?? DecodeString(1008, 24029, 54); }
        public static string GetString1009() { return Cache[1009] ?? DecodeString(1009, 24083, 42); }
        public static string GetString1010() { return Cache[1010] ?? DecodeString(1010, 24125, 20); }
        public static string GetString1011() { return Cache[1011] ?? DecodeString(1011, 24145, 33); }
        public static string GetString1012() { return Cache[1012] ?? DecodeString(1012, 24178, 21); }
        public static string GetString1013() { return Cache[1013] ?? DecodeString(1013, 24199, 9); }
        public static string GetString1014() { return Cache[1014] ?? DecodeString(1014, 24208, 21); }
        public static string GetString1015() { return Cache[1015] ?? DecodeString(1015, 24229, 8); }
        public static string GetString1016() { return Cache[1016] ?? DecodeString(1016, 24237, 26); }
        public static string GetString1017() { return Cache[1017] ?? DecodeString(1017, 24263, 26); }
        /// <summary>
        /// A third argument of 4 appears again here, as it did at GetString974 and GetString976.
        /// 24289 + 4 = 24293 is the second argument of GetString1019.
        /// </summary>
        public static string GetString1018() { return Cache[1018] ?? DecodeString(1018, 24289, 4); }
        public static string GetString1019() { return Cache[1019] ?? DecodeString(1019, 24293, 14); }
        public static string GetString1020() { return Cache[1020] ?? DecodeString(1020, 24307, 22); }
        public static string GetString1021() { return Cache[1021] ?? DecodeString(1021, 24329, 32); }
        public static string GetString1022() { return Cache[1022] ?? DecodeString(1022, 24361, 60); }
        public static string GetString1023() { return Cache[1023] ?? DecodeString(1023, 24421, 66); }
        /// <summary>
        /// This is the last getter in the block, and its sum 24487 + 25 = 24512 is consumed by no
        /// line shown. A getter added after it keeps the chain only if its second argument is
        /// 24512. Its first argument and Cache subscript must both be 1025 to keep the index
        /// pairing that every line here follows.
        /// </summary>
        public static string GetString1024() { return Cache[1024] ?? DecodeString(1024, 24487, 25); }
    }
}
