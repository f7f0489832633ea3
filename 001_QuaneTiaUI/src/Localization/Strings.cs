/*
 * Keeps two static lookup tables of interface text, one French and one English, keyed by the same
 * identifiers, and resolves a key against one of them through Get. The language argument picks the
 * table: French reads the French table, and every other AppLanguage value reads the English one.
 * Neither table falls back to the other, so a key present only in English gives back the bare key
 * when French is chosen. Many values hold composite-format placeholders such as {0}, which Get
 * leaves as they are, so callers fill them in afterwards. Both tables are read-only fields set up
 * once when the type initializes, and nothing here changes them afterwards.
 */
namespace QuaneTia.UI.Localization;

/// <summary>
/// Localization table for the French and English interface text.
/// An unknown key is returned as is.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Picks the table with a single equality test, so only AppLanguage.French reaches the French
    /// entries and any other value, including ones added to the enum later, reads English.
    /// TryGetValue uses the dictionary's default comparer, which is ordinal and case-sensitive, so
    /// "startbutton" misses where "StartButton" hits. A null key makes the dictionary lookup throw
    /// ArgumentNullException instead of returning anything. For example, ("StartButton", French)
    /// gives "Démarrer", ("StartButton", English) gives "Start", and ("NoSuchKey", French) gives
    /// "NoSuchKey". Values such as "StatusRunning" come back with "{0}" still in them, ready for
    /// string.Format.
    /// </summary>
    public static string Get(string key, AppLanguage language) =>
        (language == AppLanguage.French ? French : English).TryGetValue(
            key,
            out string? value) ? value : key;

    /// <summary>
    /// French table, read only when Get is called with AppLanguage.French. Entries use indexer
    /// assignment, not Add, so a key written twice does not throw: the later value silently
    /// replaces the earlier one. Any key the UI asks for must also appear here under exactly the
    /// same spelling, or French users see the raw key rather than the English text. Multi-part
    /// values joined with + are constant concatenations, folded into one string when the code is
    /// compiled. "\n\n" puts a blank line inside dialog messages. Placeholders like {0} must match
    /// the arguments callers pass to string.Format, or formatting throws FormatException.
    /// </summary>
    private static readonly Dictionary<string, string> French = new()
    {
        ["ProcessLabel"] = "Programme à capter :",
        ["RefreshButton"] = "Rafraîchir",
        ["OutputDeviceLabel"] = "Sortie audio (ton casque) :",
        ["HeadphoneLabel"] = "Ton modèle de casque :",
        ["TargetLatencyLabel"] = "Latence (ms) :",
        ["ProfileLabel"] = "Profil :",
        ["NewButton"] = "Nouveau",
        ["SaveButton"] = "Enregistrer",
        ["DeleteButton"] = "Supprimer",
        ["ImportButton"] = "Importer...",
        ["ExportButton"] = "Exporter...",
        ["ShowOverlay"] = "Afficher le mini overlay",
        ["HotkeysInfo"] =
            "Raccourcis : Ctrl+Alt+1 / Ctrl+Alt+2 / Ctrl+Alt+3 " +
            "basculent entre les 3 premiers profils, en jeu, sans alt-tab.",
        ["CompressorLabel"] = "Compresseur dynamique (aplatit explosions/tirs, remonte les sons faibles)",
        ["MultibandCompressionLabel"] = "Compression multibande (empêche un son fort dans une fréquence d'écraser les autres)",
        ["MultibandThresholdLabel"] = "Seuil multibande :",
        ["MultibandRatioLabel"] = "Ratio multibande :",
        ["StartButton"] = "Démarrer",
        ["StopButton"] = "Arrêter",
        ["StatusStopped"] = "Arrêté",
        ["StatusRunning"] =
            "En cours (latence cible {0} ms)",
        ["BufferLabel"] = "Buffer de capture : {0} ms",
        ["ErrorSelectProcess"] =
            "Choisis un programme à capter et un périphérique de sortie.",
        ["ErrorLatencyInvalid"] =
            "La latence doit être un nombre positif de millisecondes.",
        ["ErrorStartFailed"] = "Échec du démarrage : {0}",
        ["ErrorDeviceInUse"] =
            "Le périphérique audio est déjà utilisé en mode exclusif " +
            "par une autre application (Discord, OBS, une autre " +
            "instance de Priravio Studio...). Ferme-la et réessaie.",
        ["ErrorNoAudioSession"] =
            "Windows n'a pas pu rediriger le son de ce programme " +
            "(aucune session audio active). Relance le jeu ou l'appli, " +
            "attends d'entendre le son, puis reclique sur Démarrer. " +
            "Vérifie aussi que tu as bien sélectionné le jeu lui-même " +
            "(pas le launcher) et que VB-Cable est installé.",
        ["ErrorUnexpected"] =
            "Une erreur inattendue s'est produite (l'appli reste " +
            "ouverte) : {0}",
        ["ErrorEnterProfileName"] = "Entre un nom de profil.",
        ["ErrorDeleteLastProfile"] =
            "Impossible de supprimer le dernier profil restant.",
        ["ErrorImportFailed"] = "Échec de l'import : {0}",
        ["ErrorExportFailed"] = "Échec de l'export : {0}",
        ["HeadphoneDetected"] =
            "Ton casque est reconnu : {0}.",
        ["HeadphoneAutoCorrect"] = "Correction automatique de ma courbe",
        ["HeadphoneLater"] = "Plus tard",
        ["HeadphoneSearchHint"] =
            "Tape le nom de ton casque pour le trouver parmi plus de " +
            "4 000 modèles, puis clique dessus dans la liste.",
        ["HeadphoneNoResult"] =
            "Aucun casque trouvé avec ce nom. Essaie juste la marque " +
            "ou le modèle.",
        ["PasteButton"] = "Coller un réglage",
        ["ImportAskCorrection"] =
            "Ce réglage a été fait pour {0}. Utiliser aussi sa correction ?",
        ["ImportSiteCurveCutCorrection"] =
            "Courbe du site importée. La correction casque de l'appli " +
            "est coupée pour ne pas l'appliquer deux fois.",
        ["ImportAskTitle"] = "Importer un réglage",
        ["ImportClipboardEmpty"] = "le presse-papiers ne contient pas de texte.",
        ["ImportReasonTooLarge"] = "ce fichier est trop gros (1 Mo maximum).",
        ["ImportReasonNotJson"] = "le texte est illisible, ce n'est pas un réglage valide.",
        ["ImportReasonNotAProfile"] = "ce n'est pas un réglage Priravio Studio.",
        ["ImportReasonUnsupportedVersion"] = "ce réglage vient d'une version plus récente de l'appli.",
        ["ProfileFileFilter"] = "Réglage Priravio Studio (*.json)|*.json",
        ["EnginePriravioSub"] = "Moteur de base, toujours actif",
        ["EngineAtkOff"] = "Clique pour l'activer",
        ["EngineAtkOn"] = "Actif : sons forts écrasés",
        ["AppTagline"] = "Le son de Warzone, réglé pour entendre les pas",
        ["WzNationSub"] = "Le Discord de la commu",
        ["WzNationBannerTitle"] = "Rejoins la WZ Nation",
        ["WzNationBannerText"] = "Trouve tes mates, suis les tournois et parle son avec la commu.",
        ["WzNationBannerButton"] = "Rejoindre le Discord",
        ["ChainGameLabel"] = "JEU",
        ["ChainEngineLabel"] = "MOTEUR",
        ["ChainHeadsetLabel"] = "CASQUE",
        ["EqCardLabel"] = "ÉGALISEUR",
        ["LevelsCardLabel"] = "NIVEAUX",
        ["SettingsCardLabel"] = "CONFORT",
        ["LevelsLatency"] = "Latence",
        ["LevelsAtkReduction"] = "Réduction ATK",
        ["KnobFootstepBoost"] = "Pas ennemis",
        ["KnobMySounds"] = "Mes sons",
        ["KnobBackground"] = "Bruit de fond",
        ["KnobFootstepBoostHint"] =
            "Fait ressortir les pas des ennemis. Plus à droite, ils " +
            "claquent plus fort. 18 est le bon réglage pour commencer.",
        ["KnobMySoundsHint"] = "Baisse tes tirs et les bruits de ton perso pour mieux entendre les autres. Plus à gauche, plus ils sont discrets.",
        ["KnobBackgroundHint"] = "Calme le vent, l'ambiance et les bruits lointains. Jusqu'à 20, aucun risque pour les pas. Au-delà, le fond baisse beaucoup plus, mais un pas très faible peut passer à la trappe.",
        ["KnobSelfDuck"] = "Baisse de mes sons",
        ["KnobGunCompression"] = "Adoucir mes tirs",
        ["KnobOutputVolume"] = "Volume",
        ["CheckUpdatesButton"] = "Vérifier les mises à jour",
        ["UpdateStateUpToDate"] = "À jour · vérifier",
        ["UpdateStateAvailable"] = "Mise à jour disponible",
        ["LaunchWithWindows"] = "Lancer avec Windows",
        ["AutoStartOnLaunch"] = "Démarrage auto",
        ["AutoStartOnLaunchTip"] = "Démarre le traitement tout seul quand le jeu se lance.",
        ["AutoStartWatchedButton"] = "Jeux surveillés",
        ["AutoStartWatchedTip"] = "Les programmes qui déclenchent le démarrage auto. Si ton jeu a un autre nom que cod, lance-le puis ajoute-le ici.",
        ["AutoStartAddSelected"] = "Ajouter le jeu sélectionné",
        ["AutoStartAddOpen"] = "Ajouter un programme ouvert",
        ["AutoStartNoOtherOpen"] = "Aucun autre programme ouvert. Lance ton jeu puis reviens ici.",
        ["AutoStartAlwaysWatched"] = "{0} (toujours surveillé)",
        ["AutoStartRemoveName"] = "Retirer {0}",
        ["ShareButton"] = "Partager",
        ["HeadphoneOk"] = "OK",
        ["HeadphoneUnmeasured"] =
            "Ton {0} n'a pas encore de mesure dans notre base. Choisis " +
            "un modèle proche dans Avancé, ou laisse sans correction.",
        ["AutoStartWaiting"] = "Jeu détecté, j'attends qu'il ait du son...",
        ["AutoStartGaveUp"] = "Jeu détecté, mais pas de son après 60 s. Clique sur Démarrer quand tu entends le jeu.",
        ["AutoStartNoCable"] = "Jeu détecté, mais VB-Cable n'est pas installé : démarrage automatique impossible.",
        ["AutoStartGameClosed"] = "Jeu fermé, traitement arrêté.",
        ["AdvIntro"] = "Réglages avancés. La plupart des joueurs n'ont pas besoin d'y toucher.",
        ["AdvOutputCard"] = "SORTIE",
        ["AdvModeCard"] = "MODE",
        ["AdvProtectionCard"] = "PROTECTION DES PAS",
        ["AdvDynamicsCard"] = "DYNAMIQUE",
        ["AdvDiagCard"] = "DIAGNOSTIC",
        ["AdvOwnShotsCard"] = "TES TIRS",
        ["AdvOwnSoundsCard"] = "TES SONS",
        ["OwnShotDepthLabel"] = "Volume de tes tirs",
        ["OwnShotDepthHint"] = "Le bruit de ton arme quand tu tires. Plus à gauche, plus il est discret.",
        ["OwnTailCutLabel"] = "Écho de tes tirs",
        ["OwnTailCutHint"] = "L'écho qui traîne derrière toi après ton tir. Plus à droite, plus il est coupé.",
        ["OwnTailMsLabel"] = "Durée de la coupure",
        ["OwnTailMsHint"] = "Combien de temps l'écho reste coupé après ton tir.",
        ["OwnReopenLabel"] = "Pas ennemis pendant l'écho",
        ["OwnReopenHint"] = "Plus c'est bas, plus vite un pas ennemi se fait entendre juste après ton tir.",
        ["OwnHoldLabel"] = "Jeu stable quand tu tires",
        ["OwnHoldHint"] = "Évite que tout le jeu baisse d'un coup à chaque tir. À 0, c'est coupé.",
        ["OwnSoundsEnabledLabel"] = "Baisser mes propres sons",
        ["OwnSoundsEnabledHint"] = "Tes pas, ton rechargement, tes mouvements.",
        ["OwnSelfDepthLabel"] = "Force de la baisse",
        ["AdvResetDefaults"] = "Remettre par défaut",
        ["LatencyHint"] = "Si tu perds des FPS, monte à 25 ou 30 ms. Sinon, laisse comme ça.",
        ["ModeValidated"] = "Réglages validés (recommandé)",
        ["ModeCustom"] = "Personnalisé",
        ["QuietThresholdLabel"] = "Seuil « c'est calme »",
        ["LoudThresholdLabel"] = "Seuil « c'est fort »",
        ["ProtectionAmountLabel"] = "Force de la protection",
        ["FootstepLevelsLabel"] = "Niveau des pas (grave / présence)",
        ["RawLevelsLabel"] = "Niveaux bruts par canal (0=FL 1=FR 2=FC 3=LFE 4=BL 5=BR 6=SL 7=SR)",
        ["InstallCard"] = "RÉGLAGE DE WINDOWS",
        ["HelpStartCard"] = "PREMIERS PAS",
        ["HelpHotkeysCard"] = "RACCOURCIS",
        ["HelpSupportCard"] = "BESOIN D'AIDE ?",
        ["HelpSupportText"] = "Une question, un souci de son ou d'installation ? On te répond sur Discord.",
        ["HelpContactButton"] = "Contact et support Priravio",
        ["HelpWzNationButton"] = "Rejoindre WZ Nation",
        ["TabInstallLabel"] = "Installation",
        ["InstallOkTitle"] = "Tout est bien réglé.",
        ["InstallOkDetail"] = "VB-Cable est installé et réglé comme il faut. Tu n'as rien à faire.",
        ["InstallProblemTitle"] = "À régler pour que le son soit optimal :",
        ["InstallIssueCableMissing"] = "VB-Cable n'est pas installé. Le logiciel ne peut pas fonctionner sans lui. Clique sur « Installer automatiquement », puis redémarre ton PC.",
        ["InstallIssueCable16Missing"] = "Ta version de VB-Cable est ancienne : il manque « CABLE In 16ch ». Le logiciel fonctionne en stéréo, mais sans le son 3D. Réinstalle VB-Cable avec sa dernière version pour l'obtenir.",
        ["InstallIssueCableFormat"] = "Le câble « Priravio Studio » est réglé sur {0}. Il doit être en 16 canaux, 24 bits, 48000 Hz. Clique sur « Réparer le câble ».",
        ["InstallIssueCableDefault"] = "VB-Cable est devenu la sortie son par défaut de Windows : tes autres applis (Discord, navigateur) n'ont plus de son. Clique sur « Ouvrir les paramètres son » et remets ton casque en périphérique par défaut.",
        ["InstallIssueSpatialOutput"] = "Le son spatial de Windows (Windows Sonic, Dolby ou DTS) est activé sur ton casque. Il s'ajoute au traitement du logiciel et brouille la position des sons. Clique sur « Ouvrir les paramètres son », clic droit sur ton casque, « Son spatial », puis « Désactivé ».",
        ["InstallIssueEnhancements"] = "Les améliorations audio de ton casque sont activées. Elles retraitent le son après le logiciel. Clique sur « Ouvrir les paramètres son », double-clique sur ton casque, puis désactive les améliorations audio (onglet « Avancé » ou « Améliorations »).",
        ["InstallFixCableButton"] = "Régler le câble automatiquement",
        ["OtherToolsCard"] = "AUTRES LOGICIELS SON",
        ["OtherToolsIntro"] = "Ces logiciels modifient aussi le son du jeu. Deux traitements en même temps se gênent : garde-en un seul.",
        ["OtherToolsConflictHint"] = "Peut entrer en conflit avec Priravio Studio.",
        ["OtherToolsWarnHint"] = "Souvent utilisé pour le stream ou Discord. À garder si tu t'en sers.",
        ["OtherToolsRemoveButton"] = "Désinstaller",
        ["OtherToolsConfirm"] =
            "Ouvrir le désinstalleur de {0} ?\n\n" +
            "C'est sa propre fenêtre qui s'ouvre, tu gardes la main jusqu'au bout.",
        ["OtherToolsLaunched"] = "Le désinstalleur de {0} est ouvert. Suis ses étapes, puis clique sur « Vérifier à nouveau ».",
        ["OtherToolsFailed"] =
            "Impossible d'ouvrir le désinstalleur de {0}. " +
            "Passe par Paramètres Windows, Applications.",
        ["UninstallCard"] = "DÉSINSTALLER",
        ["UninstallIntro"] = "Retire Priravio Studio de ce PC et rend au câble son nom d'origine.",
        ["UninstallVBCableLabel"] = "Supprimer aussi VB-Cable",
        ["UninstallVBCableOurs"] = "Installé par Priravio Studio. Un redémarrage sera demandé.",
        ["UninstallVBCableNotOurs"] = "Déjà là avant Priravio Studio. Laisse décoché si tu t'en sers pour autre chose (OBS, Discord).",
        ["UninstallVBCableNone"] = "VB-Cable n'est pas installé.",
        ["UninstallButton"] = "Désinstaller Priravio Studio",
        ["UninstallConfirm"] = "Désinstaller Priravio Studio ?\n\nLe son s'arrête et le logiciel se ferme.",
        ["UninstallConfirmWithCable"] =
            "Désinstaller Priravio Studio et VB-Cable ?\n\n" +
            "Le son s'arrête et le logiciel se ferme. " +
            "Dans la fenêtre VB-Audio, clique sur « Remove Driver », " +
            "puis redémarre le PC.",
        ["UninstallNotInstalled"] = "Cette copie n'a pas été installée avec l'installateur, rien à désinstaller.",
        ["UninstallFailed"] = "Impossible de lancer la désinstallation. Passe par Paramètres Windows, Applications.",
        ["InstallFixDone"] = "C'est fait, le câble est réglé.",
        ["InstallFixFailed"] = "Le réglage automatique n'a pas fonctionné. Suis les étapes indiquées ci-dessus.",
        ["InstallFixStopFirst"] = "Clique d'abord sur Arrêter, puis réessaie.",
        ["UpdateDownloadingPercent"] = "Téléchargement de la mise à jour : {0} %",
        ["UpdateInstalling"] = "Téléchargement terminé. Priravio Studio va se fermer, s'installer, puis se relancer tout seul.",
        ["InstallIssueSpatialCable"] =
            "Le son spatial de Windows est activé sur VB-Cable. Il " +
            "déforme le son avant que le logiciel le traite. " +
            "Clique sur « Ouvrir les paramètres son », clic droit sur " +
            "le câble VB-Audio, « Son spatial », puis « Désactivé ».",
        ["InstallRecheckButton"] = "Vérifier à nouveau",
        ["InstallRepairCableButton"] = "Réparer le câble",
        ["TourStep1Title"] = "Bienvenue dans Priravio Studio",
        ["TourStep1Text"] =
            "On règle ton PC en deux clics. Commence par " +
            "« Installation », juste là.",
        ["TourStep2Title"] = "Un clic et c'est réglé",
        ["TourStep2Text"] =
            "Clique sur « Réparer le câble ». Priravio Studio règle tout " +
            "seul le câble audio de Windows.",
        ["TourCodLabel"] = "DERNIÈRE ÉTAPE",
        ["TourCodTitle"] = "Régler le son de Call of Duty",
        ["TourCodIntro"] = "Dans le jeu, ouvre Paramètres, Audio, partie « Dispositif audio », et règle ces points. Tu ne le fais qu'une fois.",
        ["TourCod1"] = "Périphérique d'audio sortant (son du jeu) : choisis « Priravio Studio (VB-Audio Virtual Cable) ».",
        ["TourCod2"] = "Périphérique de sortie Haut-parleurs : laisse « Windows par défaut ».",
        ["TourCod3"] = "Mode Casque amélioré : désactivé. Priravio Studio s'occupe déjà du son 3D.",
        ["TourCod4"] = "Mixage audio : « Casque ».",
        ["TourCod5"] = "Audio mono : désactivé.",
        ["TourCod6"] = "Bruits aigus réduits : activé. Les sons qui sifflent dans les oreilles sont adoucis.",
        ["TourCod7"] = "Onglet Chat vocal : périphérique de sortie sur « Windows par défaut », ou directement sur ton casque ou tes haut-parleurs. Jamais sur « Priravio Studio ». Pareil dans Discord.",
        ["TourDoneButton"] = "C'EST PARTI",
        ["CodTutoButton"] = "Tuto son Call of Duty",
        ["InstallRepairDone"] =
            "Câble réparé : il s'appelle « Priravio Studio », en 16 canaux, " +
            "et les entrées inutiles sont coupées.",
        ["InstallRepairFailed"] =
            "Câble introuvable. Installe VB-Cable, redémarre le PC, " +
            "puis réessaie.",
        ["CloseWhileRunningTitle"] = "Fermer Priravio Studio ?",
        ["CloseWhileRunningMessage"] =
            "Priravio Studio traite le son de ton jeu en ce moment. Si " +
            "tu fermes l'application en pleine partie, tu risques de " +
            "ne plus entendre le jeu.\n\n" +
            "Fermer quand même ?",
        ["SaveProfileTitle"] = "Enregistrer mes réglages",
        ["SaveProfilePrompt"] = "Comment veux-tu nommer tes réglages ?",
        ["SaveProfileHint"] =
            "Ils seront rangés dans ta liste de profils. Le réglage " +
            "d'usine « Pas prioritaires » reste disponible et n'est " +
            "jamais modifié.",
        ["SaveProfileCancelButton"] = "Annuler",
        ["ErrorProfileNameReserved"] =
            "Ce nom est réservé au réglage d'usine. Choisis-en un autre.",
        ["ErrorDeleteFactoryProfile"] = "Le réglage d'usine ne peut pas être supprimé.",
        ["LanguageLabel"] = "Langue :",
        ["ContactButton"] = "Contact",
        ["HelpHeader"] = "Comment configurer l'appli ?",
        ["HelpStep1"] = "1. Choisis le jeu ou le programme dont tu veux " +
                         "améliorer le son dans la case « Jeu », en haut " +
                         "à gauche. Clique sur la flèche ronde à côté s'il " +
                         "n'apparaît pas.",
        ["HelpStep2"] = "2. Choisis ton vrai casque dans la case " +
                         "« Casque », en haut à droite.",
        ["HelpStep3"] = "3. Règle les curseurs : monte le son que tu veux " +
                         "mieux entendre (pas, tirs...), baisse celui " +
                         "qui te gêne (musique, explosions...).",
        ["HelpStep4"] = "4. Clique sur « Démarrer ». Le son original du " +
                         "jeu se coupe automatiquement : tu n'entends " +
                         "que la version retravaillée par l'appli.",
        ["HelpStep5"] = "5. Clique sur « Enregistrer » pour garder tes " +
                         "réglages sous le nom de ton choix, et bascule " +
                         "entre tes 3 premiers profils en jeu avec " +
                         "Ctrl+Alt+1/2/3, sans quitter le jeu.",
        ["HelpStep6"] = "6. Important : l'appli a besoin de « VB-Cable » " +
                         "(un petit outil audio gratuit) pour fonctionner. " +
                         "S'il n'est pas encore installé, l'appli te " +
                         "le proposera automatiquement.",
        ["HelpStep7"] = "7. Après avoir installé VB-Cable et redémarré, " +
                         "fais un petit tour dans les Paramètres son de " +
                         "Windows et dans les réglages de sortie de " +
                         "Discord : VB-Cable peut parfois s'y glisser " +
                         "comme périphérique par défaut. À part cette " +
                         "vérification, Priravio Studio gère tout le reste " +
                         "automatiquement à chaque fois que tu cliques " +
                         "sur Démarrer.",
        ["VBCableDialogTitle"] = "VB-Cable requis",
        ["VBCableDialogIntro"] =
            "VB-Cable est requis pour que l'appli fonctionne. C'est un " +
            "petit outil audio gratuit et sûr (VB-Audio Software), pas " +
            "un virus.",
        ["VBCableDialogSteps"] =
            "Le plus simple : clique sur « Installer automatiquement » " +
            "ci-dessous. L'appli télécharge VB-Cable et ouvre son " +
            "installeur pour toi (Windows peut afficher une " +
            "demande d'autorisation administrateur, c'est normal, " +
            "VB-Cable installe un vrai pilote audio). Il ne restera " +
            "plus qu'à cliquer sur « Install Driver » dans la fenêtre qui " +
            "s'ouvre, puis à redémarrer ton PC (obligatoire pour que le " +
            "pilote audio s'active).\n\n" +
            "Une fois ton PC redémarré, reviens ici et reclique sur " +
            "« Démarrer ».\n\n" +
            "(Tu peux aussi l'installer toi-même via « Télécharger " +
            "VB-Cable » si tu préfères, ou si l'installation " +
            "automatique échoue.)",
        ["VBCableSoundSettingsWarning"] = "⚠ Après le redémarrage, ouvre les Paramètres son de Windows " +
            "et vérifie que ton vrai casque/tes enceintes (pas " +
            "« CABLE Input » / « CABLE Output ») sont toujours " +
            "sélectionnés comme périphérique de lecture ET " +
            "d'enregistrement par défaut. " +
            "VB-Cable peut parfois se mettre par défaut tout seul, " +
            "ce qui couperait le son des autres applis (navigateur, " +
            "musique...).",
        ["VBCableDiscordWarning"] = "⚠ Pense aussi à vérifier les paramètres Voix et vidéo de " +
            "Discord (et de tes autres applis vocales) après " +
            "le redémarrage : si le périphérique de sortie y a " +
            "basculé sur VB-Cable, rebascule-le sur ton vrai " +
            "casque/tes enceintes.",
        ["VBCableAutoHandledReassurance"] =
            "Tu n'as rien d'autre à configurer avec VB-Cable toi-même. " +
            "Une fois installé et l'ordinateur redémarré, Priravio Studio " +
            "gère automatiquement la redirection vers ce câble à chaque " +
            "fois que tu cliques Démarrer.",
        ["VBCableAutoInstallButton"] = "Installer automatiquement",
        ["VBCableAutoInstallStatusDownloading"] = "Téléchargement de VB-Cable en cours...",
        ["VBCableAutoInstallStatusLaunched"] = "L'installeur VB-Cable s'est ouvert (Windows a peut-être " +
            "affiché une demande d'autorisation). Clique sur " +
            "« Install Driver » dans cette fenêtre, puis redémarre ton PC.",
        ["VBCableAutoInstallStatusDownloadFailed"] = "Le téléchargement automatique a échoué (pas de " +
            "connexion, ou le lien a changé). Utilise " +
            "« Télécharger VB-Cable » ci-dessous pour l'installer " +
            "toi-même.",
        ["VBCableAutoInstallStatusExtractFailed"] = "L'extraction du fichier téléchargé a échoué. Utilise " +
            "« Télécharger VB-Cable » ci-dessous pour l'installer " +
            "toi-même.",
        ["VBCableAutoInstallStatusInstallerNotFound"] = "Le programme d'installation n'a pas été trouvé dans " +
            "le fichier téléchargé. Utilise « Télécharger VB-Cable » " +
            "ci-dessous pour l'installer toi-même.",
        ["VBCableAutoInstallStatusElevationDeclined"] = "L'autorisation administrateur a été refusée, et " +
            "VB-Cable en a besoin pour s'installer. Reclique sur " +
            "« Installer automatiquement » pour réessayer, ou " +
            "installe-le manuellement ci-dessous.",
        ["VBCableAutoInstallStatusLaunchFailed"] = "Impossible de lancer l'installeur automatiquement. Utilise " +
            "« Télécharger VB-Cable » ci-dessous pour l'installer " +
            "toi-même.",
        ["VBCableDownloadButton"] = "Télécharger VB-Cable",
        ["VBCableCloseButton"] = "Fermer",
        ["UpdateDialogTitle"] = "Mise à jour disponible",
        ["UpdateAvailableMessage"] =
            "Une nouvelle version ({0}) de Priravio Studio est disponible.",
        ["UpdateLaterButton"] = "Plus tard",
        ["UpdateNowButton"] = "Mettre à jour",
        ["UpdateDownloading"] = "Téléchargement en cours...",
        ["UpdateDownloadFailed"] = "Échec du téléchargement : {0}",
        ["UpdateVerificationFailed"] =
            "Le fichier téléchargé n'a pas passé la vérification de " +
            "sécurité, la mise à jour est annulée. Réessaie plus tard, " +
            "ou télécharge la dernière version manuellement.",
        ["LicenseWindowTitle"] = "Activation Priravio Studio",
        ["LicensePrompt"] =
            "Entre ta clé de licence :",
        ["LicenseActivateButton"] = "Activer",
        ["LicenseQuitButton"] = "Quitter",
        ["LicenseErrorEmptyKey"] = "Entre une clé.",
        ["LicenseActivating"] = "Activation en cours...",
        ["LicenseErrorInvalidKey"] = "Clé invalide.",
        ["LicenseErrorUsedElsewhere"] =
            "Cette clé est déjà utilisée sur un autre appareil.",
        ["LicenseErrorRevoked"] = "Cette clé a été révoquée.",
        ["LicenseErrorExpired"] = "Cette clé temporaire est arrivée à échéance.",
        ["LicenseErrorServer"] = "Erreur serveur ({0}).",
        ["LicenseErrorNetwork"] = "Impossible de contacter le serveur de licence : {0}",
        ["LicenseErrorOffline"] =
            "Impossible de vérifier ta licence : le serveur ne répond pas. " +
            "Vérifie ta connexion internet, puis relance Priravio Studio. " +
            "Ta clé est toujours enregistrée, tu n'auras pas à la retaper.",
        ["LicenseEndedSubscription"] =
            "Ton abonnement est terminé. Le traitement audio a été arrêté. " +
            "Réabonne-toi pour continuer.",
        ["LicenseEndedPayment"] =
            "Ton dernier paiement a été refusé, l'accès est suspendu. " +
            "Mets à jour ta carte pour reprendre : ton accès revient en " +
            "général en moins d'une heure.",
        ["LicenseEndedOffline"] =
            "Connexion au serveur de licences impossible. Vérifie ta " +
            "connexion internet, puis réactive ta licence.",
        ["LicenseErrorOfflineSubscription"] =
            "Connexion au serveur de licences impossible, vérifie ta " +
            "connexion. Ton abonnement et ta clé sont toujours " +
            "enregistrés, relance Priravio Studio une fois la connexion " +
            "revenue.",
        ["LicenseGateClosed"] = "Ta licence n'est pas active. Réactive-la pour lancer le traitement audio.",
        ["LicenseEndedTrial"] = "Ton essai de 24h est terminé. Le traitement audio a été arrêté.",
        ["LicenseResubscribeButton"] = "Me réabonner",
        ["LicenseUpdateCardButton"] = "Mettre à jour ma carte",
        ["ManageSubscriptionButton"] = "Gérer mon abonnement",
        ["SubscriptionActiveUntil"] = "Abonnement actif jusqu'au {0}",
        ["TrialCheckingStatus"] = "Vérification de ton essai...",
        ["TrialActiveRemaining"] = "Essai gratuit : {0}h restantes.",
        ["TrialExpiredMessage"] =
            "Ton essai de 24h est terminé. Convaincu ? Achète la " +
            "licence ici :",
        ["TrialNetworkError"] =
            "Impossible de vérifier ton essai gratuit. Vérifie ta " +
            "connexion internet et réessaie.",
        ["TrialContinueButton"] = "Continuer l'essai",
        ["TrialBuyButton"] = "Acheter sur store.example",
        ["SelfSoundSuppressionLabel"] =
            "Réduire mes propres sons (pas, rechargement, tirs)",
        ["SelfSoundSuppressionAmountLabel"] = "Force de réduction :",
        ["TransientBoostLabel"] =
            "Boost de transitoires (fait ressortir les pas sans monter " +
            "le bruit de fond constant)",
        ["TransientBoostAmountLabel"] = "Force du boost transitoire :",
        ["MultibandShaperLabel"] =
            "Traitement 3 bandes avancé (grave/médium/aigu séparés, " +
            "porte + boost par bande)",
        ["StereoWidthLabel"] =
            "Élargisseur stéréo (accentue la position des sons, grave " +
            "gardé centré)",
        ["StereoWidthAmountLabel"] = "Largeur :",
        ["ExplosionTamerLabel"] =
            "Atténuer les explosions/tirs lourds (cible le grave fort, " +
            "épargne les pas)",
        ["ShapeJudgeLabel"] = "Utiliser le moteur ATK (le moteur Priravio, avec les sons forts écrasés)",
        ["ShapeJudgeHint"] =
            "Même traitement des pas que le moteur Priravio, et en plus : " +
            "les sons forts (tirs, explosions, véhicules) sont ramenés " +
            "près du reste, et le grave est coupé. Les sons discrets " +
            "comme un parachute, une plaque d'armure, un rechargement " +
            "ou un pas ne sont pas touchés, donc ils ressortent " +
            "davantage. Les réglages du moteur Priravio (onglet Général) " +
            "restent actifs.",
        ["PriravioEngineHeader"] = "Moteur Priravio",
        ["TabGeneralLabel"] = "Général",
        ["TabAtkLabel"] = "Moteur ATK",
        ["TabEqLabel"] = "Égaliseur & Sortie",
        ["TabAdvancedLabel"] = "Experts",
        ["TabHelpLabel"] = "Aide",
        ["FaqButton"] = "Voir la FAQ",
        ["ExplosionTamerAmountLabel"] = "Réduction des frappes / bombardement :",
        ["GunfireTamerAmountLabel"] = "Réduction des tirs :",
        ["UiSfxTamerAmountLabel"] = "Réduction des coffres / bips électroniques :",
        ["MultibandShaperBoostLabel"] = "Force du boost pas isolé :",
        ["AtkFootstepBoostLabel"] = "Force du boost pas :",
        ["AtkRestAttenuationLabel"] = "Atténuation du reste :",
        ["AtkLevelerRatioLabel"] = "Écrasement des sons forts :",
        ["AtkLevelerThresholdLabel"] = "À partir de quel niveau :",
        ["AtkLowCutLabel"] = "Coupe-grave :",
        ["AtkBackgroundCutLabel"] = "Baisse du fond :",
        ["AtkMakeupLabel"] = "Remontée des pas et détails :",
        ["AtkLoudTrebleCutLabel"] = "Adoucir les aigus des sons forts :",
        ["AtkFocusBoostLabel"] = "Boost transitoire des pas :",
        ["AtkGunDuckLabel"] = "Profondeur du duck tirs :",
        ["AtkRejectThreshLabel"] = "Seuil anti-saturation :",
        ["AtkGateThreshLabel"] = "Seuil d'ouverture (silence requis) :",
        ["AtkExpThreshLabel"] = "Seuil réducteur de bruit (par bande) :",
        ["AtkExpRatioLabel"] = "Ratio réducteur de bruit :",
        ["AtkCmrLabel"] = "Rejet du bruit corrélé (vent/ambiance arrière) :",
        ["AtkSelfSuppressLabel"] = "Self-suppress arrière (reconstruction approximative, à valider à l'oreille) :",
        ["FpsBoostMainButton"] = "🚀 Boost FPS",
        ["FpsBoostTitle"] = "Boost FPS",
        ["FpsBoostIntro"] = "Ce qui marche vraiment, rien de plus : pas de \"nettoyeur de RAM\" ni de tweaks registre miracle (en général placebo, parfois contre-productif). Réversible automatiquement à la fermeture de cette fenêtre.",
        ["FpsBoostPriorityLabel"] = "Priorité processus élevée pour le jeu",
        ["FpsBoostPriorityNote"] = "Donne au jeu un accès plus prioritaire au processeur. Pas \"Temps réel\" (ça peut déstabiliser Windows) : \"Haute\" est le plafond sûr.",
        ["FpsBoostPowerPlanLabel"] = "Plan d'alimentation \"Performances élevées\"",
        ["FpsBoostPowerPlanNote"] = "Utile surtout sur portable (empêche Windows de brider le CPU pour économiser la batterie). Remis comme avant à la fermeture.",
        ["FpsBoostActivateButton"] = "Activer le Boost",
        ["FpsBoostDeactivateButton"] = "Désactiver le Boost",
        ["FpsBoostStatusActive"] = "✓ Boost actif pour : {0}",
        ["FpsBoostStatusPartialFailure"] = "⚠ Une partie du boost a échoué (processus fermé entre-temps ?).",
        ["FpsBoostBackgroundHeader"] = "Programmes en arrière-plan",
        ["FpsBoostRefreshButton"] = "Actualiser",
        ["FpsBoostBackgroundNote"] = "Pour information : rien n'est fermé automatiquement, c'est toi qui décides.",
        ["FpsBoostCloseProcessButton"] = "Fermer",
        ["FpsBoostCloseButton"] = "Fermer la fenêtre",
        ["NoiseGateLabel"] =
            "Réduire les bruits de fond (tirs lointains, ambiance)",
        ["NoiseGateThresholdLabel"] = "Seuil bruit de fond :",
        ["SpatialSoundGuideButton"] = "Comment activer le son spatial ?",
        ["SurroundDialogTitle"] = "Activer le son spatial (Windows Sonic)",
        ["SurroundDialogIntro"] =
            "La méthode qui marche vraiment et est testée en conditions " +
            "réelles pour savoir d'où viennent les pas/tirs.",
        ["SurroundSonicHeader"] = "✅ Recommandé, testé et confirmé : Son spatial Windows",
        ["SurroundSonicStep1"] =
            "Clique sur « Ouvrir les paramètres son » ci-dessous.",
        ["SurroundSonicStep2"] = "Trouve « CABLE Input (VB-Audio Virtual Cable) » et clique sur « Son spatial ».",
        ["SurroundSonicStep3"] = "Choisis « Windows Sonic pour casque ». Lance une partie, l'effet se sent tout de suite.",
        ["SurroundBinauralHeader"] =
            "🎯 Optionnel, plus poussé : vrai son 3D (binaural 7.1)",
        ["SurroundBinauralIntro"] =
            "En plus du son spatial ci-dessus, si ton installation le " +
            "permet, l'appli peut calculer la vraie position 3D des pas " +
            "(au-dessus, derrière, etc.) à partir d'un vrai flux 7.1 du " +
            "jeu, et pas seulement gauche/droite. Pas obligatoire, " +
            "l'appli marche très bien sans.",
        ["SurroundBinauralStep1"] =
            "Clique sur « Ouvrir les paramètres son » ci-dessous.",
        ["SurroundBinauralStep2"] = "Cherche « CABLE In 16ch » dans la liste (pas « CABLE Input »). S'il n'apparaît pas, ta version de VB-Cable ne le propose pas, tu peux t'arrêter là, le reste de l'appli fonctionne normalement.",
        ["SurroundBinauralStep3"] = "Double-clique dessus → onglet « Avancé » → choisis « 8 canaux, 24 bits, 48000 Hz (Qualité studio) » → Appliquer → OK.",
        ["SurroundBinauralStep4"] = "Relance Priravio Studio : le mode binaural s'active tout seul, rien à cocher dans l'appli.",
        ["SurroundBinauralWarning"] =
            "⚠\uFE0F Étape 3 : utilise bien la fenêtre classique ouverte par le " +
            "bouton ci-dessous, pas la nouvelle appli « Paramètres » de " +
            "Windows 11 (Système > Son). Elle a l'air identique mais n'enregistre pas " +
            "vraiment ce réglage.",
        ["SurroundFallbackNote"] =
            "Sans « CABLE In 16ch » ou sans faire cette étape, l'appli continue " +
            "de fonctionner normalement en stéréo + son spatial. Aucune " +
            "autre configuration n'est nécessaire.",
        ["SurroundCloseButton"] = "Fermer",
        ["SurroundOpenSoundSettingsButton"] = "Ouvrir les paramètres son",
    };

    /// <summary>
    /// English table, used for every language value other than French, so it also serves as the
    /// table for any language without its own entries. As in the French table, indexer-style
    /// initialization lets a duplicate key overwrite the earlier value instead of failing. Its keys
    /// should mirror the French ones one for one, because Get never looks up a key in the other
    /// table. Each value's placeholder count should match its French counterpart, since callers
    /// format both with the same arguments; for example, "UpdateDownloadingPercent" with 42 becomes
    /// "Downloading the update: 42%".
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["ProcessLabel"] = "Program to capture:",
        ["RefreshButton"] = "Refresh",
        ["OutputDeviceLabel"] = "Audio output (your headset):",
        ["HeadphoneLabel"] = "Your headset model:",
        ["TargetLatencyLabel"] = "Latency (ms):",
        ["ProfileLabel"] = "Profile:",
        ["NewButton"] = "New",
        ["SaveButton"] = "Save",
        ["DeleteButton"] = "Delete",
        ["ImportButton"] = "Import...",
        ["ExportButton"] = "Export...",
        ["ShowOverlay"] = "Show mini overlay",
        ["HotkeysInfo"] =
            "Hotkeys: Ctrl+Alt+1 / Ctrl+Alt+2 / Ctrl+Alt+3 switch " +
            "between the first three profiles, in-game, without alt-tabbing.",
        ["CompressorLabel"] = "Dynamic compressor (flatten explosions/gunshots, lift quieter sounds)",
        ["MultibandCompressionLabel"] = "Multiband compression (stops a loud sound in one frequency from crushing the rest)",
        ["MultibandThresholdLabel"] = "Multiband threshold:",
        ["MultibandRatioLabel"] = "Multiband ratio:",
        ["StartButton"] = "Start",
        ["StopButton"] = "Stop",
        ["StatusStopped"] = "Stopped",
        ["StatusRunning"] =
            "Running (target latency {0} ms)",
        ["BufferLabel"] = "Capture buffer: {0} ms",
        ["ErrorSelectProcess"] =
            "Pick a program to capture and an output device.",
        ["ErrorLatencyInvalid"] =
            "Latency must be a positive number of milliseconds.",
        ["ErrorStartFailed"] = "Failed to start: {0}",
        ["ErrorDeviceInUse"] =
            "The audio device is already claimed in exclusive mode by " +
            "another application (Discord, OBS, another Priravio Studio " +
            "instance...). Close it and try again.",
        ["ErrorNoAudioSession"] =
            "Windows couldn't redirect this program's audio (no " +
            "active audio session). Restart the game or app, wait " +
            "until you hear sound, then click Start again. Also make " +
            "sure you selected the game itself (not the launcher) " +
            "and that VB-Cable is installed.",
        ["ErrorUnexpected"] =
            "An unexpected error occurred (the app stays open): {0}",
        ["ErrorEnterProfileName"] = "Enter a profile name first.",
        ["ErrorDeleteLastProfile"] =
            "Can't delete the last remaining profile.",
        ["ErrorImportFailed"] = "Import failed: {0}",
        ["ErrorExportFailed"] = "Export failed: {0}",
        ["HeadphoneDetected"] =
            "Your headphones are recognized: {0}.",
        ["HeadphoneAutoCorrect"] = "Auto-correct my curve",
        ["HeadphoneLater"] = "Later",
        ["HeadphoneSearchHint"] =
            "Type your headset name to find it among 4,000+ " +
            "models, then click it in the list.",
        ["HeadphoneNoResult"] =
            "No headset found with this name. Try just the brand or " +
            "the model.",
        ["PasteButton"] = "Paste a setting",
        ["ImportAskCorrection"] =
            "This setting was made for {0}. Use its correction too?",
        ["ImportSiteCurveCutCorrection"] =
            "Site curve imported. The app's headphone correction is " +
            "turned off so it is not applied twice.",
        ["ImportAskTitle"] = "Import a setting",
        ["ImportClipboardEmpty"] = "the clipboard has no text.",
        ["ImportReasonTooLarge"] = "this file is too big (1 MB maximum).",
        ["ImportReasonNotJson"] = "the text is unreadable, this is not a valid setting.",
        ["ImportReasonNotAProfile"] = "this is not a Priravio Studio setting.",
        ["ImportReasonUnsupportedVersion"] = "this setting comes from a newer version of the app.",
        ["ProfileFileFilter"] = "Priravio Studio setting (*.json)|*.json",
        ["EnginePriravioSub"] = "Base engine, always on",
        ["EngineAtkOff"] = "Click to turn it on",
        ["EngineAtkOn"] = "On: loud sounds squashed",
        ["AppTagline"] = "Warzone sound, tuned to hear footsteps",
        ["WzNationSub"] = "The community Discord",
        ["WzNationBannerTitle"] = "Join WZ Nation",
        ["WzNationBannerText"] = "Find teammates, follow tournaments and talk audio with the community.",
        ["WzNationBannerButton"] = "Join the Discord",
        ["ChainGameLabel"] = "GAME",
        ["ChainEngineLabel"] = "ENGINE",
        ["ChainHeadsetLabel"] = "HEADSET",
        ["EqCardLabel"] = "EQUALIZER",
        ["LevelsCardLabel"] = "LEVELS",
        ["SettingsCardLabel"] = "COMFORT",
        ["LevelsLatency"] = "Latency",
        ["LevelsAtkReduction"] = "ATK reduction",
        ["KnobFootstepBoost"] = "Enemy footsteps",
        ["KnobMySounds"] = "My sounds",
        ["KnobBackground"] = "Background noise",
        ["KnobFootstepBoostHint"] =
            "Makes enemy footsteps stand out. Further right, they hit " +
            "harder. 18 is a good place to start.",
        ["KnobMySoundsHint"] = "Lowers your own shots and your character's sounds so you hear the others better. Further left, quieter.",
        ["KnobBackgroundHint"] = "Calms wind, ambience and distant noise. Up to 20, footsteps are safe. Above that, the background drops a lot more, but a very faint step can get lost.",
        ["KnobSelfDuck"] = "Lower my own sounds",
        ["KnobGunCompression"] = "Soften my shots",
        ["KnobOutputVolume"] = "Volume",
        ["CheckUpdatesButton"] = "Check for updates",
        ["UpdateStateUpToDate"] = "Up to date · check",
        ["UpdateStateAvailable"] = "Update available",
        ["LaunchWithWindows"] = "Start with Windows",
        ["AutoStartOnLaunch"] = "Auto start",
        ["AutoStartOnLaunchTip"] = "Starts processing by itself when the game launches.",
        ["AutoStartWatchedButton"] = "Watched games",
        ["AutoStartWatchedTip"] = "The programs that trigger auto start. If your game isn't called cod, launch it then add it here.",
        ["AutoStartAddSelected"] = "Add the selected game",
        ["AutoStartAddOpen"] = "Add an open program",
        ["AutoStartNoOtherOpen"] = "No other open program. Launch your game then come back here.",
        ["AutoStartAlwaysWatched"] = "{0} (always watched)",
        ["AutoStartRemoveName"] = "Remove {0}",
        ["ShareButton"] = "Share",
        ["HeadphoneOk"] = "OK",
        ["HeadphoneUnmeasured"] =
            "Your {0} has no measurement in our database yet. Pick a " +
            "close model in Advanced, or leave it without correction.",
        ["AutoStartWaiting"] = "Game detected, waiting for it to produce sound...",
        ["AutoStartGaveUp"] = "Game detected, but no sound after 60 s. Click Start once you hear the game.",
        ["AutoStartNoCable"] = "Game detected, but VB-Cable isn't installed: automatic start isn't possible.",
        ["AutoStartGameClosed"] = "Game closed, processing stopped.",
        ["AdvIntro"] = "Advanced settings. Most players never need to touch them.",
        ["AdvOutputCard"] = "OUTPUT",
        ["AdvModeCard"] = "MODE",
        ["AdvProtectionCard"] = "FOOTSTEP PROTECTION",
        ["AdvDynamicsCard"] = "DYNAMICS",
        ["AdvDiagCard"] = "DIAGNOSTICS",
        ["AdvOwnShotsCard"] = "YOUR SHOTS",
        ["AdvOwnSoundsCard"] = "YOUR SOUNDS",
        ["OwnShotDepthLabel"] = "Your shots volume",
        ["OwnShotDepthHint"] = "The sound of your gun when you fire. Further left, quieter.",
        ["OwnTailCutLabel"] = "Your shots echo",
        ["OwnTailCutHint"] = "The echo lingering behind you after a shot. Further right, the more it is cut.",
        ["OwnTailMsLabel"] = "Cut length",
        ["OwnTailMsHint"] = "How long the echo stays cut after your shot.",
        ["OwnReopenLabel"] = "Enemy steps during the echo",
        ["OwnReopenHint"] = "The lower it is, the sooner an enemy step is heard right after your shot.",
        ["OwnHoldLabel"] = "Steady game when you shoot",
        ["OwnHoldHint"] = "Stops the whole game from dipping on every shot. 0 = off.",
        ["OwnSoundsEnabledLabel"] = "Lower my own sounds",
        ["OwnSoundsEnabledHint"] = "Your steps, reload and moves.",
        ["OwnSelfDepthLabel"] = "Cut strength",
        ["AdvResetDefaults"] = "Reset to defaults",
        ["LatencyHint"] = "If you lose FPS, raise it to 25 or 30 ms. Otherwise, leave it.",
        ["ModeValidated"] = "Validated settings (recommended)",
        ["ModeCustom"] = "Custom",
        ["QuietThresholdLabel"] = "\"It's quiet\" threshold",
        ["LoudThresholdLabel"] = "\"It's loud\" threshold",
        ["ProtectionAmountLabel"] = "Protection strength",
        ["FootstepLevelsLabel"] = "Footstep level (low / presence)",
        ["RawLevelsLabel"] = "Raw levels per channel (0=FL 1=FR 2=FC 3=LFE 4=BL 5=BR 6=SL 7=SR)",
        ["InstallCard"] = "WINDOWS SETUP",
        ["HelpStartCard"] = "GETTING STARTED",
        ["HelpHotkeysCard"] = "HOTKEYS",
        ["HelpSupportCard"] = "NEED HELP?",
        ["HelpSupportText"] = "A question, a sound or setup problem? We answer on Discord.",
        ["HelpContactButton"] = "Priravio contact and support",
        ["HelpWzNationButton"] = "Join WZ Nation",
        ["TabInstallLabel"] = "Setup",
        ["InstallOkTitle"] = "Everything is set up correctly.",
        ["InstallOkDetail"] = "VB-Cable is installed and configured as it should be. Nothing to do.",
        ["InstallProblemTitle"] = "To fix for the best sound:",
        ["InstallIssueCableMissing"] = "VB-Cable is not installed. The app cannot work without it. Click \"Auto-install\", then restart your PC.",
        ["InstallIssueCable16Missing"] = "Your VB-Cable version is old: \"CABLE In 16ch\" is missing. The app works in stereo, but without 3D sound. Reinstall the latest VB-Cable to get it.",
        ["InstallIssueCableFormat"] = "The \"Priravio Studio\" cable is set to {0}. It must be 16 channels, 24 bit, 48000 Hz. Click \"Repair the cable\".",
        ["InstallIssueCableDefault"] = "VB-Cable has become the default Windows playback device: your other apps (Discord, browser) have no sound. Click \"Open Sound Settings\" and set your headset back as the default device.",
        ["InstallIssueSpatialOutput"] = "Windows spatial sound (Windows Sonic, Dolby or DTS) is on for your headset. It stacks on top of the app's processing and blurs where sounds come from. Click \"Open Sound Settings\", right-click your headset, \"Spatial sound\", then \"Off\".",
        ["InstallIssueEnhancements"] = "Your headset's audio enhancements are on. They rework the sound after the app. Click \"Open Sound Settings\", double-click your headset, then turn audio enhancements off (\"Advanced\" or \"Enhancements\" tab).",
        ["InstallFixCableButton"] = "Set the cable automatically",
        ["OtherToolsCard"] = "OTHER SOUND SOFTWARE",
        ["OtherToolsIntro"] = "These programs also change the game's sound. Two processors at once get in each other's way: keep only one.",
        ["OtherToolsConflictHint"] = "May conflict with Priravio Studio.",
        ["OtherToolsWarnHint"] = "Often used for streaming or Discord. Keep it if you use it.",
        ["OtherToolsRemoveButton"] = "Uninstall",
        ["OtherToolsConfirm"] =
            "Open the {0} uninstaller?\n\n" +
            "Its own window opens, you stay in control the whole way.",
        ["OtherToolsLaunched"] = "The {0} uninstaller is open. Follow its steps, then click \"Check again\".",
        ["OtherToolsFailed"] =
            "Could not open the {0} uninstaller. " +
            "Use Windows Settings, Apps.",
        ["UninstallCard"] = "UNINSTALL",
        ["UninstallIntro"] = "Removes Priravio Studio from this PC and gives the cable back its original name.",
        ["UninstallVBCableLabel"] = "Also remove VB-Cable",
        ["UninstallVBCableOurs"] = "Installed by Priravio Studio. A restart will be needed.",
        ["UninstallVBCableNotOurs"] = "Was there before Priravio Studio. Leave unticked if you use it for something else (OBS, Discord).",
        ["UninstallVBCableNone"] = "VB-Cable is not installed.",
        ["UninstallButton"] = "Uninstall Priravio Studio",
        ["UninstallConfirm"] = "Uninstall Priravio Studio?\n\nSound stops and the app closes.",
        ["UninstallConfirmWithCable"] =
            "Uninstall Priravio Studio and VB-Cable?\n\n" +
            "Sound stops and the app closes. " +
            "In the VB-Audio window, click \"Remove Driver\", " +
            "then restart the PC.",
        ["UninstallNotInstalled"] = "This copy was not installed with the installer, nothing to uninstall.",
        ["UninstallFailed"] = "Could not start the uninstall. Use Windows Settings, Apps.",
        ["InstallFixDone"] = "Done, the cable is set.",
        ["InstallFixFailed"] = "The automatic setup did not work. Follow the steps shown above.",
        ["InstallFixStopFirst"] = "Click Stop first, then try again.",
        ["UpdateDownloadingPercent"] = "Downloading the update: {0}%",
        ["UpdateInstalling"] = "Download complete. Priravio Studio will close, install, then restart on its own.",
        ["InstallIssueSpatialCable"] =
            "Windows spatial sound is on for VB-Cable. It alters the " +
            "sound before the app processes it. Click \"Open Sound " +
            "Settings\", right-click the VB-Audio cable, \"Spatial " +
            "sound\", then \"Off\".",
        ["InstallRecheckButton"] = "Check again",
        ["InstallRepairCableButton"] = "Repair the cable",
        ["TourStep1Title"] = "Welcome to Priravio Studio",
        ["TourStep1Text"] =
            "Two clicks to set up your PC. Start with \"Installation\", " +
            "right here.",
        ["TourStep2Title"] = "One click and you're set",
        ["TourStep2Text"] =
            "Click \"Repair the cable\". Priravio Studio sets up the " +
            "Windows audio cable on its own.",
        ["TourCodLabel"] = "LAST STEP",
        ["TourCodTitle"] = "Set up Call of Duty's sound",
        ["TourCodIntro"] = "In the game, open Settings, Audio, \"Audio Device\" section, and set these. You only do it once.",
        ["TourCod1"] = "Game audio output device: pick \"Priravio Studio (VB-Audio Virtual Cable)\".",
        ["TourCod2"] = "Speaker output device: leave \"Windows Default\".",
        ["TourCod3"] = "Enhanced Headphone Mode: off. Priravio Studio already handles 3D sound.",
        ["TourCod4"] = "Audio Mix: \"Headphones\".",
        ["TourCod5"] = "Mono Audio: off.",
        ["TourCod6"] = "Reduce Tinnitus Sound: on. Ear-ringing sounds get softened.",
        ["TourCod7"] = "Voice Chat tab: output device on \"Windows Default\", or straight on your headset or speakers. Never on \"Priravio Studio\". Same in Discord.",
        ["TourDoneButton"] = "LET'S GO",
        ["CodTutoButton"] = "Call of Duty sound guide",
        ["InstallRepairDone"] =
            "Cable repaired: it is called \"Priravio Studio\", 16 " +
            "channels, unused endpoints switched off.",
        ["InstallRepairFailed"] =
            "Cable not found. Install VB-Cable, restart the PC, " +
            "then try again.",
        ["CloseWhileRunningTitle"] = "Close Priravio Studio?",
        ["CloseWhileRunningMessage"] =
            "Priravio Studio is processing your game's sound right now. " +
            "If you close the app in the middle of a match, you may " +
            "stop hearing the game.\n\n" +
            "Close anyway?",
        ["SaveProfileTitle"] = "Save my settings",
        ["SaveProfilePrompt"] = "What do you want to call your settings?",
        ["SaveProfileHint"] =
            "They go into your profile list. The factory preset " +
            "\"Pas prioritaires\" stays available and is never changed.",
        ["SaveProfileCancelButton"] = "Cancel",
        ["ErrorProfileNameReserved"] =
            "That name is reserved for the factory preset. Pick another one.",
        ["ErrorDeleteFactoryProfile"] = "The factory preset can't be deleted.",
        ["LanguageLabel"] = "Language:",
        ["ContactButton"] = "Contact",
        ["HelpHeader"] = "How to set everything up?",
        ["HelpStep1"] = "1. Pick the game or program whose sound you " +
                         "want to improve in the \"Game\" box, top left. " +
                         "Click the round arrow next to it if it doesn't " +
                         "show up.",
        ["HelpStep2"] = "2. Pick your real headset in the \"Headset\" " +
                         "box, top right.",
        ["HelpStep3"] = "3. Set the sliders: raise the sound you want to " +
                         "hear better (footsteps, gunshots...), lower " +
                         "the one that bothers you (music, explosions...).",
        ["HelpStep4"] = "4. Click \"Start\". The game's original sound is " +
                         "muted automatically, so you only hear the " +
                         "version reworked by the app.",
        ["HelpStep5"] = "5. Click \"Save\" to keep your settings under the " +
                         "name you choose, and switch between your first " +
                         "3 profiles in-game with Ctrl+Alt+1/2/3, without " +
                         "leaving the game.",
        ["HelpStep6"] = "6. Important: the app needs \"VB-Cable\" (a small " +
                         "free audio tool) to work. If it isn't " +
                         "installed yet, the app will offer to install " +
                         "it for you automatically.",
        ["HelpStep7"] = "7. After installing VB-Cable and restarting, " +
                         "take a quick look at Windows' Sound Settings " +
                         "and Discord's output settings: VB-Cable can " +
                         "sometimes sneak in as the default device " +
                         "there. Other than that one check, Priravio " +
                         "Studio handles everything else automatically " +
                         "every time you click Start.",
        ["VBCableDialogTitle"] = "VB-Cable required",
        ["VBCableDialogIntro"] =
            "VB-Cable is required for the app to work. It's a small, " +
            "free and safe audio tool (VB-Audio Software), not a virus.",
        ["VBCableDialogSteps"] =
            "Easiest way: click \"Auto-install\" below. The app downloads " +
            "VB-Cable and opens its installer for you (Windows may show " +
            "an administrator prompt, that's normal, VB-Cable installs a " +
            "real audio driver). All that's left is clicking \"Install " +
            "Driver\" in the window that opens, then restarting your PC " +
            "(required for the audio driver to finish activating).\n\n" +
            "Once your PC has restarted, come back here and click " +
            "\"Start\" again.\n\n" +
            "(You can also install it yourself via \"Download VB-Cable\" " +
            "if you prefer, or if auto-install fails.)",
        ["VBCableSoundSettingsWarning"] = "⚠ After restarting, open Windows' Sound Settings and make " +
            "sure your real headset/speakers (not " +
            "\"CABLE Input\"/\"CABLE Output\") are still selected as " +
            "the default playback AND recording device. " +
            "VB-Cable can sometimes set itself as the default on " +
            "its own, which would silence other apps (browser, " +
            "music, etc.).",
        ["VBCableDiscordWarning"] = "⚠ Also check Discord's own Voice & Video settings " +
            "(and any other voice app) after restarting: " +
            "if its output device got switched to VB-Cable, " +
            "switch it back to your real headset/speakers.",
        ["VBCableAutoHandledReassurance"] =
            "You don't need to configure anything else with VB-Cable " +
            "yourself. Once it's installed and the computer restarted, " +
            "Priravio Studio automatically handles routing to the cable " +
            "every time you click Start.",
        ["VBCableAutoInstallButton"] = "Auto-install",
        ["VBCableAutoInstallStatusDownloading"] = "Downloading VB-Cable...",
        ["VBCableAutoInstallStatusLaunched"] = "The VB-Cable installer opened (Windows may have " +
            "shown a permission prompt). Click \"Install Driver\" " +
            "in that window, then restart your PC.",
        ["VBCableAutoInstallStatusDownloadFailed"] = "Automatic download failed (no connection, or the " +
            "link changed). Use \"Download VB-Cable\" below " +
            "to install it yourself.",
        ["VBCableAutoInstallStatusExtractFailed"] = "Extracting the downloaded file failed. Use " +
            "\"Download VB-Cable\" below to install it yourself.",
        ["VBCableAutoInstallStatusInstallerNotFound"] = "Couldn't find the installer inside the downloaded " +
            "file. Use \"Download VB-Cable\" below to install " +
            "it yourself.",
        ["VBCableAutoInstallStatusElevationDeclined"] = "The administrator permission was declined, and VB-Cable " +
            "needs it to install. Click \"Auto-install\" again to " +
            "retry, or install it manually below.",
        ["VBCableAutoInstallStatusLaunchFailed"] = "Couldn't launch the installer automatically. Use " +
            "\"Download VB-Cable\" below to install it yourself.",
        ["VBCableDownloadButton"] = "Download VB-Cable",
        ["VBCableCloseButton"] = "Close",
        ["UpdateDialogTitle"] = "Update available",
        ["UpdateAvailableMessage"] =
            "A new version ({0}) of Priravio Studio is available.",
        ["UpdateLaterButton"] = "Later",
        ["UpdateNowButton"] = "Update now",
        ["UpdateDownloading"] = "Downloading...",
        ["UpdateDownloadFailed"] = "Download failed: {0}",
        ["UpdateVerificationFailed"] =
            "The downloaded file failed the security check, so the " +
            "update was cancelled. Try again later, or download the " +
            "latest version manually.",
        ["LicenseWindowTitle"] = "Priravio Studio Activation",
        ["LicensePrompt"] =
            "Enter your license key:",
        ["LicenseActivateButton"] = "Activate",
        ["LicenseQuitButton"] = "Quit",
        ["LicenseErrorEmptyKey"] = "Enter a key.",
        ["LicenseActivating"] = "Activating...",
        ["LicenseErrorInvalidKey"] = "Invalid key.",
        ["LicenseErrorUsedElsewhere"] =
            "This key is already used on another device.",
        ["LicenseErrorRevoked"] = "This key has been revoked.",
        ["LicenseErrorExpired"] = "This temporary key has expired.",
        ["LicenseErrorServer"] = "Server error ({0}).",
        ["LicenseErrorNetwork"] = "Could not reach the license server: {0}",
        ["LicenseErrorOffline"] =
            "Your license could not be checked: the server is not " +
            "answering. Check your internet connection, then restart " +
            "Priravio Studio. Your key is still saved, you won't have " +
            "to type it again.",
        ["LicenseEndedSubscription"] =
            "Your subscription has ended. Audio processing has been " +
            "stopped. Subscribe again to keep going.",
        ["LicenseEndedPayment"] =
            "Your last payment was declined, so access is suspended. " +
            "Update your card to resume: access usually comes back " +
            "within an hour.",
        ["LicenseEndedOffline"] =
            "Cannot reach the license server. Check your internet " +
            "connection, then reactivate your license.",
        ["LicenseErrorOfflineSubscription"] =
            "Cannot reach the license server, check your connection. " +
            "Your subscription and key are still saved, restart Priravio " +
            "Studio once you are back online.",
        ["LicenseGateClosed"] = "Your license is not active. Reactivate it to start audio processing.",
        ["LicenseEndedTrial"] = "Your 24h trial is over. Audio processing has been stopped.",
        ["LicenseResubscribeButton"] = "Subscribe again",
        ["LicenseUpdateCardButton"] = "Update my card",
        ["ManageSubscriptionButton"] = "Manage my subscription",
        ["SubscriptionActiveUntil"] = "Subscription active until {0}",
        ["TrialCheckingStatus"] = "Checking your trial...",
        ["TrialActiveRemaining"] = "Free trial: {0}h left.",
        ["TrialExpiredMessage"] =
            "Your 24h trial is over. Convinced? Buy the " +
            "license here:",
        ["TrialNetworkError"] =
            "Couldn't check your free trial. Check your internet " +
            "connection and try again.",
        ["TrialContinueButton"] = "Continue trial",
        ["TrialBuyButton"] = "Buy on store.example",
        ["SelfSoundSuppressionLabel"] =
            "Reduce my own sounds (footsteps, reload, gunfire)",
        ["SelfSoundSuppressionAmountLabel"] = "Reduction strength:",
        ["TransientBoostLabel"] =
            "Transient boost (brings out footsteps without raising " +
            "steady background noise)",
        ["TransientBoostAmountLabel"] = "Transient boost strength:",
        ["MultibandShaperLabel"] =
            "Advanced 3-band processing (low/mid/high split, per-band " +
            "gate + boost)",
        ["StereoWidthLabel"] =
            "Stereo widener (sharpens sound positioning, bass stays " +
            "centered)",
        ["StereoWidthAmountLabel"] = "Width:",
        ["ExplosionTamerLabel"] =
            "Tame explosions/heavy gunfire (targets loud bass, spares " +
            "footsteps)",
        ["ShapeJudgeLabel"] = "Use the ATK engine (the Priravio engine, with loud sounds squashed)",
        ["ShapeJudgeHint"] =
            "Same footstep processing as the Priravio engine, plus: " +
            "loud sounds (gunfire, explosions, vehicles) are pulled down " +
            "close to everything else, and the low end is cut. Quiet " +
            "sounds such as a parachute, an armour plate, a reload or a " +
            "footstep are left untouched, so they stand out more. The " +
            "Priravio engine settings (General tab) stay active.",
        ["PriravioEngineHeader"] = "Priravio Engine",
        ["TabGeneralLabel"] = "General",
        ["TabAtkLabel"] = "ATK Engine",
        ["TabEqLabel"] = "Equalizer & Output",
        ["TabAdvancedLabel"] = "Expert",
        ["TabHelpLabel"] = "Help",
        ["FaqButton"] = "View the FAQ",
        ["ExplosionTamerAmountLabel"] = "Strikes / bombardment reduction:",
        ["GunfireTamerAmountLabel"] = "Gunfire reduction:",
        ["UiSfxTamerAmountLabel"] = "Loot crate / electronic beep reduction:",
        ["MultibandShaperBoostLabel"] = "Isolated footstep boost strength:",
        ["AtkFootstepBoostLabel"] = "Footstep boost strength:",
        ["AtkRestAttenuationLabel"] = "Attenuate everything else:",
        ["AtkLevelerRatioLabel"] = "Squash loud sounds:",
        ["AtkLevelerThresholdLabel"] = "Starting from level:",
        ["AtkLowCutLabel"] = "Low cut:",
        ["AtkBackgroundCutLabel"] = "Background cut:",
        ["AtkMakeupLabel"] = "Lift footsteps and details:",
        ["AtkLoudTrebleCutLabel"] = "Soften the highs of loud sounds:",
        ["AtkFocusBoostLabel"] = "Footstep transient boost:",
        ["AtkGunDuckLabel"] = "Gun duck depth:",
        ["AtkRejectThreshLabel"] = "Anti-saturation threshold:",
        ["AtkGateThreshLabel"] = "Gate threshold (quiet required):",
        ["AtkExpThreshLabel"] = "Noise reducer threshold (per band):",
        ["AtkExpRatioLabel"] = "Noise reducer ratio:",
        ["AtkCmrLabel"] = "Correlated-noise rejection (wind/rear ambience):",
        ["AtkSelfSuppressLabel"] = "Rear self-suppress (approximate rebuild, ear-validate):",
        ["FpsBoostMainButton"] = "🚀 FPS Boost",
        ["FpsBoostTitle"] = "FPS Boost",
        ["FpsBoostIntro"] = "What actually works, nothing more: no \"RAM cleaner\" or miracle registry tweaks (usually placebo, sometimes counterproductive). Automatically reverted when this window closes.",
        ["FpsBoostPriorityLabel"] = "High process priority for the game",
        ["FpsBoostPriorityNote"] = "Gives the game more priority access to the CPU. Not \"Realtime\" (can destabilize Windows): \"High\" is the safe ceiling.",
        ["FpsBoostPowerPlanLabel"] = "\"High performance\" power plan",
        ["FpsBoostPowerPlanNote"] = "Mostly useful on laptops (stops Windows throttling the CPU to save battery). Restored to whatever it was when this closes.",
        ["FpsBoostActivateButton"] = "Activate Boost",
        ["FpsBoostDeactivateButton"] = "Deactivate Boost",
        ["FpsBoostStatusActive"] = "✓ Boost active for: {0}",
        ["FpsBoostStatusPartialFailure"] = "⚠ Part of the boost failed (process closed in the meantime?).",
        ["FpsBoostBackgroundHeader"] = "Background programs",
        ["FpsBoostRefreshButton"] = "Refresh",
        ["FpsBoostBackgroundNote"] = "For information: nothing gets closed automatically, that's your call.",
        ["FpsBoostCloseProcessButton"] = "Close",
        ["FpsBoostCloseButton"] = "Close window",
        ["NoiseGateLabel"] =
            "Reduce background noise (distant gunfire, ambience)",
        ["NoiseGateThresholdLabel"] = "Background noise threshold:",
        ["SpatialSoundGuideButton"] = "How do I enable spatial sound?",
        ["SurroundDialogTitle"] = "Enable spatial sound (Windows Sonic)",
        ["SurroundDialogIntro"] =
            "The method that genuinely works and is tested in real conditions " +
            "for knowing where footsteps/gunfire come from.",
        ["SurroundSonicHeader"] = "✅ Recommended, tested and confirmed: Windows Spatial Sound",
        ["SurroundSonicStep1"] =
            "Click \"Open Sound Settings\" below.",
        ["SurroundSonicStep2"] = "Find \"CABLE Input (VB-Audio Virtual Cable)\" and click \"Spatial sound\".",
        ["SurroundSonicStep3"] = "Pick \"Windows Sonic for Headphones\". Start a match, you'll notice the effect right away.",
        ["SurroundBinauralHeader"] =
            "🎯 Optional, more advanced: real 3D sound (7.1 binaural)",
        ["SurroundBinauralIntro"] =
            "On top of spatial sound above, if your setup allows it, the " +
            "app can compute the real 3D position of footsteps (above, " +
            "behind, etc.) from a genuine 7.1 stream from the game, not " +
            "just left/right. Not required, the app works great without it.",
        ["SurroundBinauralStep1"] =
            "Click \"Open Sound Settings\" below.",
        ["SurroundBinauralStep2"] = "Look for \"CABLE In 16ch\" in the list (not \"CABLE Input\"). If it's not there, your VB-Cable version doesn't offer it, you can stop here, the rest of the app works normally.",
        ["SurroundBinauralStep3"] = "Double-click it → \"Advanced\" tab → pick \"8 channel, 24 bit, 48000 Hz (Studio Quality)\" → Apply → OK.",
        ["SurroundBinauralStep4"] = "Restart Priravio Studio: binaural mode engages on its own, nothing to check in the app.",
        ["SurroundBinauralWarning"] =
            "⚠\uFE0F Step 3: use the classic window opened by the button below, " +
            "not the new Windows 11 \"Settings\" app (System > Sound). It looks " +
            "identical but doesn't actually save this setting.",
        ["SurroundFallbackNote"] =
            "Without \"CABLE In 16ch\", or without doing this step, the app keeps " +
            "working normally in stereo + spatial sound. No other setup needed.",
        ["SurroundCloseButton"] = "Close",
        ["SurroundOpenSoundSettingsButton"] = "Open Sound Settings",
    };
}
