/*
 * Runs a single-window IPTV player that keeps all of its state in static fields. Main loads
 * settings from JSON in the user's local data folder, builds the window from a loose XAML file,
 * binds named controls, applies a language and wires events. Playlists come from an Xtream-style
 * player_api.php server, an M3U URL or file, or a portal lookup by device MAC. Each loader
 * replaces _allChannels, saves the active playlist and writes a channel cache that is read back at
 * the next start. FilterAndDisplay shapes the visible list, and a selected channel plays in an
 * external VLC process drawing into a hosted panel, or in a MediaElement.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows.Forms.Integration;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace VelnoRio
{
    /// <summary>
    /// Nothing here is instance-based. Every method shares one window, one settings object and one
    /// channel list through the static fields below.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Shared by the settings file, the channel cache and every server response. MaxJsonLength
        /// is raised to int.MaxValue because the default limit is small for long stream lists and
        /// large channel caches.
        /// </summary>
        private static JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static Window _window;
        /// <summary>
        /// Folder of the executable, with any trailing separator removed. MainWindow.xaml and
        /// assets/intro.mp4 are looked up here.
        /// </summary>
        private static string _appDir;
        /// <summary>
        /// Per-user folder under local application data that holds database.json,
        /// cache_channels.json, qrcode.png and crash.log. Main creates it before anything writes
        /// there.
        /// </summary>
        private static string _dataDir;
        private static string _dbFile;
        private static string _cacheFile;
        private static string _qrFile;
        /// <summary>
        /// Persisted settings: device identity, language, favorites and active playlist. After
        /// LoadDatabase it is never null.
        /// </summary>
        private static AppDatabase _db;
        /// <summary>
        /// Language code read by T. Main overwrites it from the settings, and ApplyLanguage then
        /// normalizes it to one of the table keys.
        /// </summary>
        private static string _currentLang = "nl";
        
        /// <summary>
        /// Maps a language code to a key-to-text table. Codes compare case-insensitively, so NL
        /// still finds the Dutch table.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// Channel list of the active playlist. The loaders and the cache reader replace it as a
        /// whole rather than editing it, and an empty list means no playlist is loaded.
        /// </summary>
        private static List<ChannelItem> _allChannels = new List<ChannelItem>();
        /// <summary>
        /// Channel that is playing or paused. StopStream clears it, and the play/pause handler does
        /// nothing while it is null.
        /// </summary>
        private static ChannelItem _currentChannel = null;
        
        /// <summary>
        /// Top-level screens toggled by visibility: the main app, splash, activation, playlist
        /// dialog and loading overlay.
        /// </summary>
        private static Grid _gridMainApp;
        private static Grid _gridSplashScreen;
        private static Grid _gridDeviceActivation;
        private static Grid _gridModalPlaylist;
        private static Grid _gridLoading;
        private static MediaElement _mediaSplash;
        private static MediaElement _mediaFallback;
        private static Grid _gridPlayerContainer;
        
        /// <summary>
        /// Embedding for the external player. The WindowsFormsHost wraps a WinForms panel whose
        /// native handle is passed to VLC as its drawing target, and _vlcPath stays null when
        /// DetectVlc finds no executable.
        /// </summary>
        private static WindowsFormsHost _wfhPlayer;
        private static System.Windows.Forms.Panel _vlcPanel;
        private static System.Diagnostics.Process _vlcProcess;
        private static string _vlcPath;
        
        private static Image _imgQrCode;
        private static TextBlock _txtMacId;
        private static TextBlock _txtDeviceKey;
        private static TextBlock _txtAutoSyncStatus;
        private static TextBlock _txtLoadingTitle;
        private static TextBlock _txtLoadingStatus;
        
        private static TextBlock _txtChannelCount;
        private static TextBlock _txtStatusInfo;
        private static TextBlock _txtPlayingChannel;
        private static TextBlock _txtPlayingGroup;
        private static TextBlock _txtPlaylistBadge;
        private static TextBlock _txtStreamEngine;
        private static TextBlock _txtVolumeVal;
        private static TextBox _txtSearch;
        private static TextBlock _txtSearchPlaceholder;
        private static ComboBox _cmbCategories;
        private static ListView _listChannels;
        private static Slider _sliderVolume;
        private static FrameworkElement _panelEmptyPlayer;
        private static FrameworkElement _panelOsdTop;
        private static FrameworkElement _panelOsdBottom;
        private static Button _btnNavLive;
        private static Button _btnNavMovies;
        private static Button _btnNavSeries;
        private static Button _btnSyncNow;
        private static Button _btnNewPlaylist;
        private static Button _btnFilterFavs;
        private static Button _btnFilterAll;
        private static Button _btnFullscreen;
        private static Button _btnPlayPause;
        private static Button _btnStop;
        private static TextBlock _txtEmptyTitle;
        private static TextBlock _txtEmptyDesc;
        private static TextBlock _txtStartingSplash;
        private static Button _btnSkipSplash;
        private static TextBlock _txtActivationSubtitle;
        private static TextBlock _txtActivationQrHeader;
        private static TextBlock _txtActivationQrSub;
        private static TextBlock _txtActivationSteps;
        private static Button _btnOpenWebPortal;
        private static TextBlock _txtActivationHint;
        private static Button _btnSyncPortal;
        private static Button _btnActivateAddDirect;
        private static Button _btnPairOtherMac;
        private static Button _btnActivateSkip;
        private static Button _btnCopyMac;
        private static TextBlock _txtModalTitle;
        private static RadioButton _rbModalXtream;
        private static RadioButton _rbModalM3u;
        private static RadioButton _rbModalPortal;
        private static TextBlock _lblModalField1;
        private static TextBox _txtModalField1;
        private static Button _btnBrowseM3u;
        private static TextBlock _lblModalField2;
        private static FrameworkElement _borderModalField2;
        private static TextBox _txtModalField2;
        private static TextBlock _lblModalField3;
        private static FrameworkElement _borderModalField3;
        private static TextBox _txtModalField3;
        private static TextBlock _lblModalField4;
        private static FrameworkElement _borderModalField4;
        private static TextBox _txtModalField4;
        private static TextBlock _txtModalError;
        private static Button _btnModalSubmit;
        
        /// <summary>
        /// _autoSyncTimer polls the portal while the activation screen is shown; _splashTimer ends
        /// the splash after a fixed delay.
        /// </summary>
        private static DispatcherTimer _autoSyncTimer;
        private static DispatcherTimer _splashTimer;
        /// <summary>
        /// Lets EndSplash act only once, however many events call it.
        /// </summary>
        private static bool _splashEnded = false;

        /// <summary>
        /// Fills one text table per language code. Dutch is the fallback table used by T, so a key
        /// missing from another language still shows Dutch text, and a key missing everywhere shows
        /// the key itself. Entries with {0} and {1} are format strings filled by ApplyLanguage,
        /// FilterAndDisplay and SyncVelnoRioPortal.
        /// </summary>
        private static void InitTranslations()
        {
            // Dutch table. It is also the default language and the fallback for lookups.
            _translations["nl"] = new Dictionary<string, string>
            {
                {"nav_live", "📺 Live TV"},
                {"nav_movies", "🎬 Films"},
                {"nav_series", "🍿 Series"},
                {"search_placeholder", "🔍 Zoek zenders, films of series..."},
                {"sync", "🔄 Sync"},
                {"new_playlist", "+ Afspeellijst"},
                {"filter_favs", "★ Favorieten"},
                {"filter_all", "Alles"},
                {"all_channels", "Alle Zenders"},
                {"ready", "Gereed"},
                {"no_channels_loaded", "Geen kanalen geladen. Voeg een afspeellijst toe."},
                {"channels_shown_format", "{0} van de {1} getoond"},
                {"channels_count_format", "{0} Zenders"},
                {"no_channel_selected", "Geen zender geselecteerd"},
                {"select_channel_to_play", "Selecteer een kanaal om af te spelen"},
                {"fullscreen", "⛶ Volledig Scherm"},
                {"pause", "⏸ Pauze"},
                {"play", "▶ Afspelen"},
                {"stop", "⏹ Stop"},
                {"welcome_title", "Welkom bij VelnoRio Player"},
                {"welcome_desc", "Kies links een zender, film of serie om direct af te spelen"},
                {"starting", "Bezig met opstarten..."},
                {"skip", "Overslaan ›"},
                {"activation_subtitle", "Windows Desktop Edition · App Activatie & Afspeellijsten"},
                {"activation_qr_head", "📱 SMARTPHONE QR-CODE"},
                {"activation_qr_sub", "Scan met camera om in te loggen"},
                {"activation_steps", "1. Open camera op uw telefoon\n2. Scan bovenstaande QR-code\n3. Voeg uw M3U of Xtream lijst toe"},
                {"open_web_portal", "🌐 Open portaal op deze pc"},
                {"auto_sync_active", "Automatisch synchroniseren actief"},
                {"auto_sync_found", "Afspeellijst gedetecteerd! Inladen..."},
                {"activation_hint", "Koppel uw afspeellijst via het webportaal of voer direct hieronder uw gegevens in:"},
                {"sync_portal_btn", "🔄 Afspeellijst Ophalen van VelnoRio Portaal"},
                {"login_direct_btn", "⚡ Handmatig Inloggen (Xtream Codes / M3U)"},
                {"pair_other_btn", "📱 Koppel Bestaand MAC-adres (bijv. Android TV)"},
                {"skip_to_channels", "Naar Zenders Overslaan ›"},
                {"copy_btn", "📋 Kopiëren"},
                {"copied_btn", "✓ Gekopieerd"},
                {"modal_title", "Afspeellijst Toevoegen of Wijzigen"},
                {"modal_tab_xtream", "⚡ Xtream Codes API"},
                {"modal_tab_m3u", "📁 M3U URL / Bestand"},
                {"modal_tab_portal", "🔄 VelnoRio Portaal MAC"},
                {"modal_field1_xtream", "Server URL (bijv. http://voorbeeld.com:8080):"},
                {"modal_field1_m3u", "M3U URL of Lokaal Bestand:"},
                {"modal_field1_portal", "MAC-adres van ander apparaat (bijv. Android TV):"},
                {"modal_field2_usr", "Gebruikersnaam:"},
                {"modal_field3_pwd", "Wachtwoord:"},
                {"modal_field4_name", "Afspeellijst Naam (optioneel):"},
                {"modal_browse", "Bladeren..."},
                {"modal_submit", "Afspeellijst Opslaan & Inladen ›"},
                {"modal_err_req", "Vul a.u.b. Server URL, Gebruikersnaam en Wachtwoord in."},
                {"modal_err_m3u", "Geef een geldige M3U link of bestand op."},
                {"modal_err_mac", "Ongeldig MAC-adres formaat."},
                {"loading_sync_title", "VelnoRio Portaal"},
                {"loading_connecting", "Verbinding maken met server..."},
                {"loading_xtream_cats", "Live zenders & categorieën ophalen..."},
                {"loading_xtream_channels", "Live kanalen verwerken..."},
                {"loading_m3u", "Afspeellijst downloaden en parsen..."},
                {"no_playlist_mac", "Nog geen afspeellijst gekoppeld aan MAC: {0}"},
                {"scan_qr_hint", "Scan de QR-code met uw smartphone om direct uw lijst in te voeren."},
                {"portal_conn_error", "Kan geen verbinding maken met het VelnoRio Portaal:"}
            };

            _translations["en"] = new Dictionary<string, string>
            {
                {"nav_live", "📺 Live TV"},
                {"nav_movies", "🎬 Movies"},
                {"nav_series", "🍿 Series"},
                {"search_placeholder", "🔍 Search channels, movies or series..."},
                {"sync", "🔄 Sync"},
                {"new_playlist", "+ Playlist"},
                {"filter_favs", "★ Favorites"},
                {"filter_all", "All"},
                {"all_channels", "All Channels"},
                {"ready", "Ready"},
                {"no_channels_loaded", "No channels loaded. Please add a playlist."},
                {"channels_shown_format", "{0} of {1} shown"},
                {"channels_count_format", "{0} Channels"},
                {"no_channel_selected", "No channel selected"},
                {"select_channel_to_play", "Select a channel to start playback"},
                {"fullscreen", "⛶ Fullscreen"},
                {"pause", "⏸ Pause"},
                {"play", "▶ Play"},
                {"stop", "⏹ Stop"},
                {"welcome_title", "Welcome to VelnoRio Player"},
                {"welcome_desc", "Choose a channel, movie or series on the left to start watching"},
                {"starting", "Starting up..."},
                {"skip", "Skip ›"},
                {"activation_subtitle", "Windows Desktop Edition · Device Activation & Playlists"},
                {"activation_qr_head", "📱 SMARTPHONE QR CODE"},
                {"activation_qr_sub", "Scan with your camera to sign in"},
                {"activation_steps", "1. Open camera on your phone\n2. Scan the QR code above\n3. Add your M3U or Xtream playlist"},
                {"open_web_portal", "🌐 Open portal on this PC"},
                {"auto_sync_active", "Auto-sync active"},
                {"auto_sync_found", "Playlist detected! Loading..."},
                {"activation_hint", "Link your playlist via the web portal or enter your credentials directly below:"},
                {"sync_portal_btn", "🔄 Fetch Playlist from VelnoRio Portal"},
                {"login_direct_btn", "⚡ Direct Login (Xtream Codes / M3U)"},
                {"pair_other_btn", "📱 Pair Existing MAC Address (e.g. Android TV)"},
                {"skip_to_channels", "Skip to Channels ›"},
                {"copy_btn", "📋 Copy"},
                {"copied_btn", "✓ Copied"},
                {"modal_title", "Add or Edit Playlist"},
                {"modal_tab_xtream", "⚡ Xtream Codes API"},
                {"modal_tab_m3u", "📁 M3U URL / File"},
                {"modal_tab_portal", "🔄 VelnoRio Portal MAC"},
                {"modal_field1_xtream", "Server URL (e.g. http://example.com:8080):"},
                {"modal_field1_m3u", "M3U URL or Local File:"},
                {"modal_field1_portal", "MAC Address of other device (e.g. Android TV):"},
                {"modal_field2_usr", "Username:"},
                {"modal_field3_pwd", "Password:"},
                {"modal_field4_name", "Playlist Name (optional):"},
                {"modal_browse", "Browse..."},
                {"modal_submit", "Save & Load Playlist ›"},
                {"modal_err_req", "Please fill in Server URL, Username and Password."},
                {"modal_err_m3u", "Please enter a valid M3U link or file."},
                {"modal_err_mac", "Invalid MAC address format."},
                {"loading_sync_title", "VelnoRio Portal"},
                {"loading_connecting", "Connecting to server..."},
                {"loading_xtream_cats", "Fetching live channels & categories..."},
                {"loading_xtream_channels", "Processing live channels..."},
                {"loading_m3u", "Downloading and parsing playlist..."},
                {"no_playlist_mac", "No playlist linked yet to MAC: {0}"},
                {"scan_qr_hint", "Scan the QR code with your smartphone to enter your playlist directly."},
                {"portal_conn_error", "Cannot connect to the VelnoRio Portal:"}
            };

            _translations["de"] = new Dictionary<string, string>
            {
                {"nav_live", "📺 Live TV"},
                {"nav_movies", "🎬 Filme"},
                {"nav_series", "🍿 Serien"},
                {"search_placeholder", "🔍 Sender, Filme oder Serien suchen..."},
                {"sync", "🔄 Sync"},
                {"new_playlist", "+ Wiedergabeliste"},
                {"filter_favs", "★ Favoriten"},
                {"filter_all", "Alle"},
                {"all_channels", "Alle Sender"},
                {"ready", "Bereit"},
                {"no_channels_loaded", "Keine Sender geladen. Bitte Wiedergabeliste hinzufügen."},
                {"channels_shown_format", "{0} von {1} angezeigt"},
                {"channels_count_format", "{0} Sender"},
                {"no_channel_selected", "Kein Sender ausgewählt"},
                {"select_channel_to_play", "Wählen Sie links einen Sender zum Abspielen"},
                {"fullscreen", "⛶ Vollbild"},
                {"pause", "⏸ Pause"},
                {"play", "▶ Abspielen"},
                {"stop", "⏹ Stopp"},
                {"welcome_title", "Willkommen bei VelnoRio Player"},
                {"welcome_desc", "Wählen Sie links einen Sender, Film oder eine Serie aus"},
                {"starting", "Wird gestartet..."},
                {"skip", "Überspringen ›"},
                {"activation_subtitle", "Windows Desktop Edition · Geräte-Aktivierung & Wiedergabelisten"},
                {"activation_qr_head", "📱 SMARTPHONE QR-CODE"},
                {"activation_qr_sub", "Mit Kamera scannen zum Anmelden"},
                {"activation_steps", "1. Kamera auf dem Smartphone öffnen\n2. QR-Code scannen\n3. M3U- oder Xtream-Liste eingeben"},
                {"open_web_portal", "🌐 Web-Portal auf diesem PC öffnen"},
                {"auto_sync_active", "Automatische Synchronisation aktiv"},
                {"auto_sync_found", "Wiedergabeliste erkannt! Laden..."},
                {"activation_hint", "Verknüpfen Sie Ihre Liste über das Web-Portal oder geben Sie Ihre Daten unten ein:"},
                {"sync_portal_btn", "🔄 Wiedergabeliste vom VelnoRio Portal abrufen"},
                {"login_direct_btn", "⚡ Manuell anmelden (Xtream Codes / M3U)"},
                {"pair_other_btn", "📱 Vorhandene MAC verknüpfen (z.B. Android TV)"},
                {"skip_to_channels", "Zu den Sendern überspringen ›"},
                {"copy_btn", "📋 Kopieren"},
                {"copied_btn", "✓ Kopiert"},
                {"modal_title", "Wiedergabeliste hinzufügen oder bearbeiten"},
                {"modal_tab_xtream", "⚡ Xtream Codes API"},
                {"modal_tab_m3u", "📁 M3U URL / Datei"},
                {"modal_tab_portal", "🔄 VelnoRio Portal MAC"},
                {"modal_field1_xtream", "Server-URL (z.B. http://beispiel.de:8080):"},
                {"modal_field1_m3u", "M3U URL oder lokale Datei:"},
                {"modal_field1_portal", "MAC-Adresse eines anderen Geräts (z.B. Android TV):"},
                {"modal_field2_usr", "Benutzername:"},
                {"modal_field3_pwd", "Passwort:"},
                {"modal_field4_name", "Name der Wiedergabeliste (optional):"},
                {"modal_browse", "Durchsuchen..."},
                {"modal_submit", "Wiedergabeliste speichern & laden ›"},
                {"modal_err_req", "Bitte Server-URL, Benutzername und Passwort eingeben."},
                {"modal_err_m3u", "Bitte gültige M3U-URL oder Datei angeben."},
                {"modal_err_mac", "Ungültiges MAC-Adressen-Format."},
                {"loading_sync_title", "VelnoRio Portal"},
                {"loading_connecting", "Verbindung zum Server wird hergestellt..."},
                {"loading_xtream_cats", "Live-Sender & Kategorien abrufen..."},
                {"loading_xtream_channels", "Live-Sender verarbeiten..."},
                {"loading_m3u", "Wiedergabeliste herunterladen..."},
                {"no_playlist_mac", "Noch keine Wiedergabeliste verknüpft mit MAC: {0}"},
                {"scan_qr_hint", "Scannen Sie den QR-Code mit Ihrem Smartphone, um Ihre Liste einzugeben."},
                {"portal_conn_error", "Verbindung zum VelnoRio Portal fehlgeschlagen:"}
            };

            _translations["fr"] = new Dictionary<string, string>
            {
                {"nav_live", "📺 Direct TV"},
                {"nav_movies", "🎬 Films"},
                {"nav_series", "🍿 Séries"},
                {"search_placeholder", "🔍 Rechercher chaînes, films ou séries..."},
                {"sync", "🔄 Sync"},
                {"new_playlist", "+ Playlist"},
                {"filter_favs", "★ Favoris"},
                {"filter_all", "Tous"},
                {"all_channels", "Toutes les chaînes"},
                {"ready", "Prêt"},
                {"no_channels_loaded", "Aucune chaîne chargée. Veuillez ajouter une playlist."},
                {"channels_shown_format", "{0} sur {1} affichées"},
                {"channels_count_format", "{0} Chaînes"},
                {"no_channel_selected", "Aucune chaîne sélectionnée"},
                {"select_channel_to_play", "Sélectionnez une chaîne à gauche pour démarrer la lecture"},
                {"fullscreen", "⛶ Plein écran"},
                {"pause", "⏸ Pause"},
                {"play", "▶ Lecture"},
                {"stop", "⏹ Arrêt"},
                {"welcome_title", "Bienvenue sur VelnoRio Player"},
                {"welcome_desc", "Choisissez une chaîne, un film ou une série à gauche"},
                {"starting", "Démarrage en cours..."},
                {"skip", "Passer ›"},
                {"activation_subtitle", "Édition Windows Desktop · Activation & Playlists"},
                {"activation_qr_head", "📱 CODE QR SMARTPHONE"},
                {"activation_qr_sub", "Scannez avec votre appareil photo pour vous connecter"},
                {"activation_steps", "1. Ouvrez l'appareil photo de votre téléphone\n2. Scannez le code QR ci-dessus\n3. Ajoutez votre liste M3U ou Xtream"},
                {"open_web_portal", "🌐 Ouvrir le portail sur ce PC"},
                {"auto_sync_active", "Synchronisation automatique active"},
                {"auto_sync_found", "Playlist détectée ! Chargement..."},
                {"activation_hint", "Liez votre playlist via le portail web ou entrez vos identifiants ci-dessous :"},
                {"sync_portal_btn", "🔄 Récupérer la playlist du portail VelnoRio"},
                {"login_direct_btn", "⚡ Connexion manuelle (Xtream Codes / M3U)"},
                {"pair_other_btn", "📱 Associer une autre adresse MAC (ex. Android TV)"},
                {"skip_to_channels", "Passer aux chaînes ›"},
                {"copy_btn", "📋 Copier"},
                {"copied_btn", "✓ Copié"},
                {"modal_title", "Ajouter ou modifier une playlist"},
                {"modal_tab_xtream", "⚡ Xtream Codes API"},
                {"modal_tab_m3u", "📁 URL M3U / Fichier"},
                {"modal_tab_portal", "🔄 Portall VelnoRio MAC"},
                {"modal_field1_xtream", "URL du serveur (ex. http://exemple.com:8080) :"},
                {"modal_field1_m3u", "URL M3U ou fichier local :"},
                {"modal_field1_portal", "Adresse MAC d'un autre appareil (ex. Android TV) :"},
                {"modal_field2_usr", "Nom d'utilisateur :"},
                {"modal_field3_pwd", "Mot de passe :"},
                {"modal_field4_name", "Nom de la playlist (facultatif) :"},
                {"modal_browse", "Parcourir..."},
                {"modal_submit", "Enregistrer et charger la playlist ›"},
                {"modal_err_req", "Veuillez renseigner l'URL, l'utilisateur et le mot de passe."},
                {"modal_err_m3u", "Veuillez spécifier une URL ou un fichier M3U valide."},
                {"modal_err_mac", "Format d'adresse MAC invalide."},
                {"loading_sync_title", "Portail VelnoRio"},
                {"loading_connecting", "Connexion au serveur..."},
                {"loading_xtream_cats", "Récupération des chaînes et catégories..."},
                {"loading_xtream_channels", "Traitement des chaînes..."},
                {"loading_m3u", "Téléchargement de la playlist..."},
                {"no_playlist_mac", "Aucune playlist associée à la MAC : {0}"},
                {"scan_qr_hint", "Scannez le code QR avec votre téléphone pour saisir votre liste."},
                {"portal_conn_error", "Impossible de se connecter au portail VelnoRio :"}
            };

            _translations["es"] = new Dictionary<string, string>
            {
                {"nav_live", "📺 TV en Vivo"},
                {"nav_movies", "🎬 Películas"},
                {"nav_series", "🍿 Series"},
                {"search_placeholder", "🔍 Buscar canales, películas o series..."},
                {"sync", "🔄 Sync"},
                {"new_playlist", "+ Lista"},
                {"filter_favs", "★ Favoritos"},
                {"filter_all", "Todos"},
                {"all_channels", "Todos los Canales"},
                {"ready", "Listo"},
                {"no_channels_loaded", "No hay canales cargados. Añade una lista de reproducción."},
                {"channels_shown_format", "{0} de {1} mostrados"},
                {"channels_count_format", "{0} Canales"},
                {"no_channel_selected", "Ningún canal seleccionado"},
                {"select_channel_to_play", "Selecciona un canal a la izquierda para reproducir"},
                {"fullscreen", "⛶ Pantalla Completa"},
                {"pause", "⏸ Pausa"},
                {"play", "▶ Reproducir"},
                {"stop", "⏹ Detener"},
                {"welcome_title", "Bienvenido a VelnoRio Player"},
                {"welcome_desc", "Elige un canal, película o serie a la izquierda"},
                {"starting", "Iniciando..."},
                {"skip", "Omitir ›"},
                {"activation_subtitle", "Edición Windows Desktop · Activación & Listas"},
                {"activation_qr_head", "📱 CÓDIGO QR SMARTPHONE"},
                {"activation_qr_sub", "Escanea con la cámara para iniciar sesión"},
                {"activation_steps", "1. Abre la cámara en tu teléfono\n2. Escanea el código QR de arriba\n3. Añade tu lista M3U o Xtream"},
                {"open_web_portal", "🌐 Abrir portal en este PC"},
                {"auto_sync_active", "Sincronización automática activa"},
                {"auto_sync_found", "¡Lista detectada! Cargando..."},
                {"activation_hint", "Vincula tu lista a través del portal web o ingresa tus datos abajo:"},
                {"sync_portal_btn", "🔄 Obtener Lista del Portal VelnoRio"},
                {"login_direct_btn", "⚡ Iniciar Sesión Directa (Xtream / M3U)"},
                {"pair_other_btn", "📱 Vincular Otra MAC (ej. Android TV)"},
                {"skip_to_channels", "Ir a Canales ›"},
                {"copy_btn", "📋 Copiar"},
                {"copied_btn", "✓ Copiado"},
                {"modal_title", "Añadir o Editar Lista de Reproducción"},
                {"modal_tab_xtream", "⚡ Xtream Codes API"},
                {"modal_tab_m3u", "📁 M3U URL / Archivo"},
                {"modal_tab_portal", "🔄 Portal VelnoRio MAC"},
                {"modal_field1_xtream", "URL del Servidor (ej. http://ejemplo.com:8080):"},
                {"modal_field1_m3u", "URL M3U o Archivo Local:"},
                {"modal_field1_portal", "Dirección MAC de otro dispositivo (ej. Android TV):"},
                {"modal_field2_usr", "Usuario:"},
                {"modal_field3_pwd", "Contraseña:"},
                {"modal_field4_name", "Nombre de la Lista (opcional):"},
                {"modal_browse", "Examinar..."},
                {"modal_submit", "Guardar y Cargar Lista ›"},
                {"modal_err_req", "Por favor ingrese Servidor, Usuario y Contraseña."},
                {"modal_err_m3u", "Por favor ingrese una URL o archivo M3U válido."},
                {"modal_err_mac", "Formato de dirección MAC no válido."},
                {"loading_sync_title", "Portal VelnoRio"},
                {"loading_connecting", "Conectando al servidor..."},
                {"loading_xtream_cats", "Obteniendo canales y categorías..."},
                {"loading_xtream_channels", "Procesando canales..."},
                {"loading_m3u", "Descargando lista de reproducción..."},
                {"no_playlist_mac", "Aún no hay lista vinculada a la MAC: {0}"},
                {"scan_qr_hint", "Escanea el código QR con tu teléfono para ingresar tu lista."},
                {"portal_conn_error", "No se puede conectar al portal de VelnoRio:"}
            };

            // Arabic table. When this language is chosen, ApplyLanguage also switches the window
            // to right-to-left layout.
            _translations["ar"] = new Dictionary<string, string>
            {
                {"nav_live", "📺 بث مباشر"},
                {"nav_movies", "🎬 أفلام"},
                {"nav_series", "🍿 مسلسلات"},
                {"search_placeholder", "🔍 بحث عن قنوات، أفلام أو مسلسلات..."},
                {"sync", "🔄 مزامنة"},
                {"new_playlist", "+ قائمة تشغيل"},
                {"filter_favs", "★ المفضلة"},
                {"filter_all", "الكل"},
                {"all_channels", "جميع القنوات"},
                {"ready", "جاهز"},
                {"no_channels_loaded", "لم يتم تحميل أي قنوات. يرجى إضافة قائمة تشغيل."},
                {"channels_shown_format", "عرض {0} من {1}"},
                {"channels_count_format", "{0} قناة"},
                {"no_channel_selected", "لم يتم تحديد أي قناة"},
                {"select_channel_to_play", "اختر قناة من القائمة لبدء التشغيل"},
                {"fullscreen", "⛶ ملء الشاشة"},
                {"pause", "⏸ إيقاف مؤقت"},
                {"play", "▶ تشغيل"},
                {"stop", "⏹ إيقاف"},
                {"welcome_title", "مرحبًا بك في VelnoRio Player"},
                {"welcome_desc", "اختر قناة أو فيلمًا أو مسلسلًا من القائمة لبدء المشاهدة"},
                {"starting", "جارٍ بدء التشغيل..."},
                {"skip", "تخطي ›"},
                {"activation_subtitle", "نسخة سطح المكتب لنظام ويندوز · تفعيل التطبيق وقوائم التشغيل"},
                {"activation_qr_head", "📱 رمز الاستجابة السريعة (QR Code)"},
                {"activation_qr_sub", "امسح بالكاميرا لتسجيل الدخول"},
                {"activation_steps", "1. افتح الكاميرا على هاتفك\n2. امسح رمز الـ QR أعلاه\n3. أضف قائمة M3U أو Xtream الخاصة بك"},
                {"open_web_portal", "🌐 فتح البوابة على هذا الكمبيوتر"},
                {"auto_sync_active", "المزامنة التلقائية نشطة"},
                {"auto_sync_found", "تم اكتشاف قائمة تشغيل! جارٍ التحميل..."},
                {"activation_hint", "اربط قائمتك عبر بوابة الويب أو أدخل بياناتك مباشرة أدناه:"},
                {"sync_portal_btn", "🔄 جلب قائمة التشغيل من بوابة VelnoRio"},
                {"login_direct_btn", "⚡ تسجيل دخول مباشر (Xtream Codes / M3U)"},
                {"pair_other_btn", "📱 ربط عنوان MAC موجود (مثل Android TV)"},
                {"skip_to_channels", "الانتقال إلى القنوات ›"},
                {"copy_btn", "📋 نسخ"},
                {"copied_btn", "✓ تم النسخ"},
                {"modal_title", "إضافة أو تعديل قائمة تشغيل"},
                {"modal_tab_xtream", "⚡ Xtream Codes API"},
                {"modal_tab_m3u", "📁 رابط / ملف M3U"},
                {"modal_tab_portal", "🔄 بوابة VelnoRio MAC"},
                {"modal_field1_xtream", "رابط الخادم (مثال: http://example.com:8080):"},
                {"modal_field1_m3u", "رابط M3U أو ملف محلي:"},
                {"modal_field1_portal", "عنوان MAC لجهاز آخر (مثل Android TV):"},
                {"modal_field2_usr", "اسم المستخدم:"},
                {"modal_field3_pwd", "كلمة المرور:"},
                {"modal_field4_name", "اسم القائمة (اختياري):"},
                {"modal_browse", "تصفح..."},
                {"modal_submit", "حفظ وتحميل القائمة ›"},
                {"modal_err_req", "يرجى إدخال رابط الخادم واسم المستخدم وكلمة المرور."},
                {"modal_err_m3u", "يرجى تحديد رابط أو ملف M3U صالح."},
                {"modal_err_mac", "تنسيق عنوان MAC غير صالح."},
                {"loading_sync_title", "بوابة VelnoRio"},
                {"loading_connecting", "جارٍ الاتصال بالخادم..."},
                {"loading_xtream_cats", "جلب القنوات المباشرة والتصنيفات..."},
                {"loading_xtream_channels", "معالجة القنوات المباشرة..."},
                {"loading_m3u", "تنزيل قائمة التشغيل..."},
                {"no_playlist_mac", "لا توجد قائمة تشغيل مرتبطة بعنوان MAC هذا بعد: {0}"},
                {"scan_qr_hint", "امسح رمز الـ QR بهاتفك لإدخال قائمتك مباشرة."},
                {"portal_conn_error", "تعذر الاتصال ببوابة VelnoRio:"}
            };

            _translations["tr"] = new Dictionary<string, string>
            {
                {"nav_live", "📺 Canlı TV"},
                {"nav_movies", "🎬 Filmler"},
                {"nav_series", "🍿 Diziler"},
                {"search_placeholder", "🔍 Kanal, film veya dizi ara..."},
                {"sync", "🔄 Senkronize"},
                {"new_playlist", "+ Çalma Listesi"},
                {"filter_favs", "★ Favoriler"},
                {"filter_all", "Tümü"},
                {"all_channels", "Tüm Kanallar"},
                {"ready", "Hazır"},
                {"no_channels_loaded", "Kanal yüklenmedi. Lütfen bir çalma listesi ekleyin."},
                {"channels_shown_format", "{0} / {1} gösteriliyor"},
                {"channels_count_format", "{0} Kanal"},
                {"no_channel_selected", "Kanal seçilmedi"},
                {"select_channel_to_play", "Oynatmak için soldan bir kanal seçin"},
                {"fullscreen", "⛶ Tam Ekran"},
                {"pause", "⏸ Duraklat"},
                {"play", "▶ Oynat"},
                {"stop", "⏹ Durdur"},
                {"welcome_title", "VelnoRio Player'a Hoş Geldiniz"},
                {"welcome_desc", "İzlemeye başlamak için soldan bir kanal, film veya dizi seçin"},
                {"starting", "Başlatılıyor..."},
                {"skip", "Atla ›"},
                {"activation_subtitle", "Windows Desktop Sürümü · Cihaz Aktivasyonu ve Çalma Listeleri"},
                {"activation_qr_head", "📱 AKILLI TELEFON QR KODU"},
                {"activation_qr_sub", "Giriş yapmak için kameranızla tarayın"},
                {"activation_steps", "1. Telefonunuzun kamerasını açın\n2. Yukarıdaki QR kodunu tarayın\n3. M3U veya Xtream listenizi ekleyin"},
                {"open_web_portal", "🌐 Bu bilgisayarda portalı aç"},
                {"auto_sync_active", "Otomatik senkronizasyon aktif"},
                {"auto_sync_found", "Çalma listesi algılandı! Yükleniyor..."},
                {"activation_hint", "Listenizi web portalı üzerinden bağlayın veya aşağıdan doğrudan giriş yapın:"},
                {"sync_portal_btn", "🔄 VelnoRio Portalından Çalma Listesini Getir"},
                {"login_direct_btn", "⚡ Doğrudan Giriş (Xtream Codes / M3U)"},
                {"pair_other_btn", "📱 Mevcut MAC Adresini Eşle (ör. Android TV)"},
                {"skip_to_channels", "Kanallara Geç ›"},
                {"copy_btn", "📋 Kopyala"},
                {"copied_btn", "✓ Kopyalandı"},
                {"modal_title", "Çalma Listesi Ekle veya Düzenle"},
                {"modal_tab_xtream", "⚡ Xtream Codes API"},
                {"modal_tab_m3u", "📁 M3U Bağlantısı / Dosyası"},
                {"modal_tab_portal", "🔄 VelnoRio Portalı MAC"},
                {"modal_field1_xtream", "Sunucu URL (ör. http://ornek.com:8080):"},
                {"modal_field1_m3u", "M3U URL veya Yerel Dosya:"},
                {"modal_field1_portal", "Başka bir cihazın MAC Adresi (ör. Android TV):"},
                {"modal_field2_usr", "Kullanıcı Adı:"},
                {"modal_field3_pwd", "Şifre:"},
                {"modal_field4_name", "Çalma Listesi Adı (isteğe bağlı):"},
                {"modal_browse", "Gözat..."},
                {"modal_submit", "Çalma Listesini Kaydet ve Yükle ›"},
                {"modal_err_req", "Lütfen Sunucu URL, Kullanıcı Adı ve Şifreyi doldurun."},
                {"modal_err_m3u", "Lütfen geçerli bir M3U bağlantısı veya dosyası belirtin."},
                {"modal_err_mac", "Geçersiz MAC adresi formatı."},
                {"loading_sync_title", "VelnoRio Portalı"},
                {"loading_connecting", "Sunucuya bağlanılıyor..."},
                {"loading_xtream_cats", "Canlı kanallar ve kategoriler alınıyor..."},
                {"loading_xtream_channels", "Canlı kanallar işleniyor..."},
                {"loading_m3u", "Çalma listesi indiriliyor..."},
                {"no_playlist_mac", "Bu MAC adresine henüz bağlı bir liste yok: {0}"},
                {"scan_qr_hint", "Listenizi doğrudan girmek için akıllı telefonunuzla QR kodunu tarayın."},
                {"portal_conn_error", "VelnoRio Portalına bağlanılamıyor:"}
            };
        }

        /// <summary>
        /// Looks a key up in the current language, then in Dutch, then returns the key unchanged.
        /// For example, with _currentLang set to "xx", T("nav_live") gives the Dutch label, and
        /// T("unknown") gives "unknown". Before ApplyLanguage runs, _currentLang may hold an
        /// unnormalized value such as "German", and the Dutch fallback covers that case too.
        /// </summary>
        public static string T(string key)
        {
            if (_translations.ContainsKey(_currentLang) && _translations[_currentLang].ContainsKey(key))
            {
                return _translations[_currentLang][key];
            }
            else if (_translations.ContainsKey("nl") && _translations["nl"].ContainsKey(key))
            {
                return _translations["nl"][key];
            }
            return key;
        }

        public static void ApplyLanguage(string lang)
        {
            // Null or empty input becomes Dutch. Other input is trimmed and lowercased, so "
            // English " becomes "english", and the name mapping below turns that into "en".
            if (string.IsNullOrEmpty(lang)) lang = "nl";
            lang = lang.Trim().ToLower();
            if (lang == "dutch") lang = "nl";
            else if (lang == "english") lang = "en";
            else if (lang == "german") lang = "de";
            else if (lang == "french") lang = "fr";
            else if (lang == "spanish") lang = "es";
            else if (lang == "arabic") lang = "ar";
            else if (lang == "turkish") lang = "tr";

            // Any code still not in the table, such as "it", ends up as Dutch. After this line
            // _currentLang always names an existing table.
            if (!_translations.ContainsKey(lang)) lang = "nl";
            
            _currentLang = lang;

            // The language is recorded even without a window. Control text is only updated once
            // Main has loaded the XAML.
            if (_window == null) return;

            // Only Arabic switches the whole window to right-to-left layout; every other language
            // resets it to left-to-right.
            if (lang == "ar")
            {
                _window.FlowDirection = FlowDirection.RightToLeft;
            }
            else
            {
                _window.FlowDirection = FlowDirection.LeftToRight;
            }

            // Each control is null-checked because BindUiElements leaves a field null when the
            // XAML lacks that name or, for the welcome texts, the expected child layout.
            if (_btnNavLive != null) _btnNavLive.Content = T("nav_live");
            if (_btnNavMovies != null) _btnNavMovies.Content = T("nav_movies");
            if (_btnNavSeries != null) _btnNavSeries.Content = T("nav_series");
            if (_txtSearchPlaceholder != null) _txtSearchPlaceholder.Text = T("search_placeholder");
            if (_btnSyncNow != null) _btnSyncNow.Content = T("sync");
            if (_btnNewPlaylist != null) _btnNewPlaylist.Content = T("new_playlist");
            if (_btnFilterFavs != null) _btnFilterFavs.Content = T("filter_favs");
            if (_btnFilterAll != null) _btnFilterAll.Content = T("filter_all");
            if (_btnFullscreen != null) _btnFullscreen.Content = T("fullscreen");
            // The button is reset to its pause label. Its click handler chooses between pausing
            // and resuming by comparing the label with T("pause"), so the label must carry the
            // current language's text.
            if (_btnPlayPause != null) _btnPlayPause.Content = T("pause");
            if (_btnStop != null) _btnStop.Content = T("stop");
            if (_txtEmptyTitle != null) _txtEmptyTitle.Text = T("welcome_title");
            if (_txtEmptyDesc != null) _txtEmptyDesc.Text = T("welcome_desc");
            if (_txtStartingSplash != null) _txtStartingSplash.Text = T("starting");
            if (_btnSkipSplash != null) _btnSkipSplash.Content = T("skip");
            if (_txtActivationSubtitle != null) _txtActivationSubtitle.Text = T("activation_subtitle");
            if (_txtActivationQrHeader != null) _txtActivationQrHeader.Text = T("activation_qr_head");
            if (_txtActivationQrSub != null) _txtActivationQrSub.Text = T("activation_qr_sub");
            if (_txtActivationSteps != null) _txtActivationSteps.Text = T("activation_steps");
            if (_btnOpenWebPortal != null) _btnOpenWebPortal.Content = T("open_web_portal");
            if (_txtAutoSyncStatus != null) _txtAutoSyncStatus.Text = T("auto_sync_active");
            if (_txtActivationHint != null) _txtActivationHint.Text = T("activation_hint");
            if (_btnSyncPortal != null) _btnSyncPortal.Content = T("sync_portal_btn");
            if (_btnActivateAddDirect != null) _btnActivateAddDirect.Content = T("login_direct_btn");
            if (_btnPairOtherMac != null) _btnPairOtherMac.Content = T("pair_other_btn");
            if (_btnActivateSkip != null) _btnActivateSkip.Content = T("skip_to_channels");
            if (_btnCopyMac != null) _btnCopyMac.Content = T("copy_btn");
            if (_txtModalTitle != null) _txtModalTitle.Text = T("modal_title");
            if (_rbModalXtream != null) _rbModalXtream.Content = T("modal_tab_xtream");
            if (_rbModalM3u != null) _rbModalM3u.Content = T("modal_tab_m3u");
            if (_rbModalPortal != null) _rbModalPortal.Content = T("modal_tab_portal");
            if (_btnBrowseM3u != null) _btnBrowseM3u.Content = T("modal_browse");
            if (_btnModalSubmit != null) _btnModalSubmit.Content = T("modal_submit");
            
            // Relabels the playlist dialog for the checked mode. This also clears the dialog's
            // input fields.
            UpdateModalFields();

            // With no channels, only the two status texts are set. Otherwise FilterAndDisplay
            // rebuilds the list, and its count texts use the new language's format strings.
            if (_allChannels.Count == 0)
            {
                if (_txtStatusInfo != null) _txtStatusInfo.Text = T("no_channels_loaded");
                if (_txtChannelCount != null) _txtChannelCount.Text = string.Format(T("channels_count_format"), 0);
            }
            else
            {
                FilterAndDisplay();
            }
        }

        /// <summary>
        /// The order of startup steps matters. The data folder must exist before the crash handler
        /// and settings use it, and settings must exist before a language argument is stored. The
        /// window must be loaded before controls are bound, and controls must be bound before
        /// ApplyLanguage and SetupEvents touch them.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Loads WindowsFormsIntegration, which MainWindow.xaml names, before the view is read.
            Type wfhType = typeof(WindowsFormsHost);

            // The data folder is created first because the crash handler, the settings and the
            // caches all write into it.
            _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoRio-Native-Windows");
            if (!Directory.Exists(_dataDir)) Directory.CreateDirectory(_dataDir);
            
            // An unhandled exception is written to crash.log, overwriting any earlier log, and
            // shown in a message box. The handler's own failures are swallowed so that it cannot
            // throw again.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                try { File.WriteAllText(Path.Combine(_dataDir, "crash.log"), e.ExceptionObject.ToString()); 
                      MessageBox.Show("VelnoRio Opstartfout:\n" + e.ExceptionObject.ToString(), "VelnoRio Fout", MessageBoxButton.OK, MessageBoxImage.Hand); } 
                catch {}
            };

            // Offers TLS 1.2 and 1.1 to HTTPS servers for every WebClient request, since older
            // .NET Framework defaults may not include them. A failure to set this is ignored.
            try { 
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11; 
            } catch {}

            _appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            _dbFile = Path.Combine(_dataDir, "database.json");
            _cacheFile = Path.Combine(_dataDir, "cache_channels.json");
            _qrFile = Path.Combine(_dataDir, "qrcode.png");
            
            InitTranslations();
            LoadDatabase();

            // A --lang= argument is stored in the settings and saved at once, so it also applies
            // to later starts without the argument. For example, --lang=German stores "German",
            // which ApplyLanguage later maps to "de". When several are given, the last one wins.
            if (args != null && args.Length > 0)
            {
                foreach (string arg in args)
                {
                    if (arg.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))
                    {
                        string langCode = arg.Substring(7).Trim();
                        if (!string.IsNullOrEmpty(langCode))
                        {
                            _db.Language = langCode;
                            SaveDatabase();
                        }
                    }
                }
            }

            // Dutch is used only if the stored value is empty. The raw value is normalized by the
            // ApplyLanguage call below.
            _currentLang = !string.IsNullOrEmpty(_db.Language) ? _db.Language : "nl";

            // Done before any window exists, so PlayStream already knows which playback path to
            // take.
            DetectVlc();

            Application app = new Application();
            
            // The layout is a loose XAML file next to the executable, read at run time. Without it
            // the app shows an error and returns before any window is created.
            string xamlPath = Path.Combine(_appDir, "MainWindow.xaml");
            if (!File.Exists(xamlPath)) {
                MessageBox.Show("Fout: MainWindow.xaml ontbreekt in " + _appDir, "VelnoRio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // XamlReader builds the object tree. Controls are then reached by their x:Name through
            // FindName, because there are no generated fields.
            using (FileStream fs = new FileStream(xamlPath, FileMode.Open, FileAccess.Read))
            {
                _window = (Window)System.Windows.Markup.XamlReader.Load(fs);
            }

            BindUiElements();
            ApplyLanguage(_currentLang);
            SetupEvents();
            
            // Runs the message loop until the window closes.
            app.Run(_window);
        }

        /// <summary>
        /// Uses the first existing path among the Program Files folder for this process and two
        /// fixed install locations. If none exists, _vlcPath stays null and PlayStream uses the
        /// MediaElement.
        /// </summary>
        private static void DetectVlc()
        {
            string[] paths = new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VideoLAN\\VLC\\vlc.exe"),
                @"C:\Program Files\VideoLAN\VLC\vlc.exe",
                @"C:\Program Files (x86)\VideoLAN\VLC\vlc.exe"
            };
            foreach (string p in paths)
            {
                if (File.Exists(p)) { _vlcPath = p; return; }
            }
        }

        /// <summary>
        /// Reads database.json into _db. A missing, unreadable or malformed file leaves _db null,
        /// and it is replaced with a fresh AppDatabase. Missing identity values are then generated
        /// and the result is saved at once, so the MAC and device key stay the same on later
        /// starts.
        /// </summary>
        private static void LoadDatabase()
        {
            if (File.Exists(_dbFile))
            {
                try {
                    string json = File.ReadAllText(_dbFile, Encoding.UTF8);
                    _db = _json.Deserialize<AppDatabase>(json);
                } catch {}
            }
            if (_db == null) _db = new AppDatabase();

            if (string.IsNullOrEmpty(_db.MacId))
            {
                _db.MacId = GenerateMac();
            }
            if (string.IsNullOrEmpty(_db.DeviceKey))
            {
                // Six-digit key from a cryptographic random source. The unsigned value modulo
                // 899999 lies in 0..899998, so the key lies in 100000..999998. For example,
                // 1000000 gives 1000000 % 899999 = 100001, and the key is 200001.
                byte[] buf = new byte[4];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(buf);
                _db.DeviceKey = (100000 + (int)(BitConverter.ToUInt32(buf, 0) % 899999)).ToString();
            }
            if (string.IsNullOrEmpty(_db.Language))
            {
                _db.Language = "nl";
            }
            SaveDatabase();
        }

        /// <summary>
        /// Writes the whole _db as UTF-8 JSON. Errors such as a locked file are swallowed, so
        /// callers get no signal that the save failed.
        /// </summary>
        private static void SaveDatabase()
        {
            try {
                string json = _json.Serialize(_db);
                File.WriteAllText(_dbFile, json, Encoding.UTF8);
            } catch {}
        }

        /// <summary>
        /// Takes the first interface that is up, is not loopback, and reports a 12-hex-digit
        /// non-zero address. It keeps only the last three bytes of that address, placed after a
        /// fixed three-byte prefix. For example, A1B2C3D4E5F6 yields 00:1A:79:D4:E5:F6. If there is
        /// no such interface, or an exception occurs, the last three bytes are random instead.
        /// </summary>
        private static string GenerateMac()
        {
            try {
                System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in nics)
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    
                    string raw = nic.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(raw) && raw.Length == 12 && raw != "000000000000")
                    {
                        string clean = raw.Substring(6, 6);
                        return ("00:1A:79:" + clean.Substring(0,2) + ":" + clean.Substring(2,2) + ":" + clean.Substring(4,2)).ToUpper();
                    }
                }
            } catch {}
            
            Random r = new Random();
            // Random fallback. Next(16,255) returns 16..254, so each byte prints as two hex digits
            // between 10 and FE.
            return string.Format("00:1A:79:{0:X2}:{1:X2}:{2:X2}", r.Next(16,255), r.Next(16,255), r.Next(16,255));
        }

        /// <summary>
        /// Copies named XAML elements into static fields through FindName. A missing name yields
        /// null; a found element of another type makes the cast throw.
        /// </summary>
        private static void BindUiElements()
        {
            _gridMainApp = (Grid)_window.FindName("gridMainApp");
            _gridSplashScreen = (Grid)_window.FindName("gridSplashScreen");
            _gridDeviceActivation = (Grid)_window.FindName("gridDeviceActivation");
            _gridModalPlaylist = (Grid)_window.FindName("gridModalPlaylist");
            _gridLoading = (Grid)_window.FindName("gridLoading");
            _mediaSplash = (MediaElement)_window.FindName("mediaSplash");
            _mediaFallback = (MediaElement)_window.FindName("mediaFallback");
            _gridPlayerContainer = (Grid)_window.FindName("gridPlayerContainer");
            
            // Creates the WinForms panel that VLC draws into and inserts its host as the first
            // child of the player container. Any failure leaves the host out and is ignored.
            try {
                _wfhPlayer = new WindowsFormsHost();
                _wfhPlayer.HorizontalAlignment = HorizontalAlignment.Stretch;
                _wfhPlayer.VerticalAlignment = VerticalAlignment.Stretch;
                _wfhPlayer.Background = System.Windows.Media.Brushes.Black;
                _vlcPanel = new System.Windows.Forms.Panel();
                _vlcPanel.BackColor = System.Drawing.Color.Black;
                _vlcPanel.Dock = System.Windows.Forms.DockStyle.Fill;
                _wfhPlayer.Child = _vlcPanel;
                if (_gridPlayerContainer != null) {
                    _gridPlayerContainer.Children.Insert(0, _wfhPlayer);
                }
            } catch {}

            _imgQrCode = (Image)_window.FindName("imgQrCode");
            _txtMacId = (TextBlock)_window.FindName("txtMacId");
            _txtDeviceKey = (TextBlock)_window.FindName("txtDeviceKey");
            _txtAutoSyncStatus = (TextBlock)_window.FindName("txtAutoSyncStatus");
            _txtLoadingTitle = (TextBlock)_window.FindName("txtLoadingTitle");
            _txtLoadingStatus = (TextBlock)_window.FindName("txtLoadingStatus");
            
            _txtChannelCount = (TextBlock)_window.FindName("txtChannelCount");
            _txtStatusInfo = (TextBlock)_window.FindName("txtStatusInfo");
            _txtPlayingChannel = (TextBlock)_window.FindName("txtPlayingChannel");
            _txtPlayingGroup = (TextBlock)_window.FindName("txtPlayingGroup");
            _txtPlaylistBadge = (TextBlock)_window.FindName("txtPlaylistBadge");
            _txtStreamEngine = (TextBlock)_window.FindName("txtStreamEngine");
            _txtVolumeVal = (TextBlock)_window.FindName("txtVolumeVal");
            
            _txtSearch = (TextBox)_window.FindName("txtSearch");
            _txtSearchPlaceholder = (TextBlock)_window.FindName("txtSearchPlaceholder");
            _cmbCategories = (ComboBox)_window.FindName("cmbCategories");
            _listChannels = (ListView)_window.FindName("listChannels");
            _sliderVolume = (Slider)_window.FindName("sliderVolume");
            
            _panelEmptyPlayer = (FrameworkElement)_window.FindName("panelEmptyPlayer");
            _panelOsdTop = (FrameworkElement)_window.FindName("panelOsdTop");
            _panelOsdBottom = (FrameworkElement)_window.FindName("panelOsdBottom");
            
            _btnNavLive = (Button)_window.FindName("btnNavLive");
            _btnNavMovies = (Button)_window.FindName("btnNavMovies");
            _btnNavSeries = (Button)_window.FindName("btnNavSeries");
            _btnSyncNow = (Button)_window.FindName("btnSyncNow");
            _btnNewPlaylist = (Button)_window.FindName("btnNewPlaylist");
            _btnFilterFavs = (Button)_window.FindName("btnFilterFavs");
            _btnFilterAll = (Button)_window.FindName("btnFilterAll");
            _btnFullscreen = (Button)_window.FindName("btnFullscreen");
            _btnPlayPause = (Button)_window.FindName("btnPlayPause");
            _btnStop = (Button)_window.FindName("btnStop");
            
            // The welcome title and description are found by position, not by name. They are
            // children 1 and 2 when the empty-player element is a Panel with at least three
            // children; otherwise both fields stay null.
            if (_panelEmptyPlayer is Panel p)
            {
                if (p.Children.Count >= 3)
                {
                    _txtEmptyTitle = p.Children[1] as TextBlock;
                    _txtEmptyDesc = p.Children[2] as TextBlock;
                }
            }

            _btnSkipSplash = (Button)_window.FindName("btnSkipSplash");
            _btnOpenWebPortal = (Button)_window.FindName("btnOpenWebPortal");
            _btnSyncPortal = (Button)_window.FindName("btnSyncPortal");
            _btnActivateAddDirect = (Button)_window.FindName("btnActivateAddDirect");
            _btnPairOtherMac = (Button)_window.FindName("btnPairOtherMac");
            _btnActivateSkip = (Button)_window.FindName("btnActivateSkip");
            _btnCopyMac = (Button)_window.FindName("btnCopyMac");
            
            _txtStartingSplash = (TextBlock)_window.FindName("txtStartingSplash");
            _txtActivationSubtitle = (TextBlock)_window.FindName("txtActivationSubtitle");
            _txtActivationQrHeader = (TextBlock)_window.FindName("txtActivationQrHeader");
            _txtActivationQrSub = (TextBlock)_window.FindName("txtActivationQrSub");
            _txtActivationSteps = (TextBlock)_window.FindName("txtActivationSteps");
            _txtActivationHint = (TextBlock)_window.FindName("txtActivationHint");

            _txtModalTitle = (TextBlock)_window.FindName("txtModalTitle");
            _rbModalXtream = (RadioButton)_window.FindName("rbModalXtream");
            _rbModalM3u = (RadioButton)_window.FindName("rbModalM3u");
            _rbModalPortal = (RadioButton)_window.FindName("rbModalPortal");
            _lblModalField1 = (TextBlock)_window.FindName("lblModalField1");
            _txtModalField1 = (TextBox)_window.FindName("txtModalField1");
            _btnBrowseM3u = (Button)_window.FindName("btnBrowseM3u");
            _lblModalField2 = (TextBlock)_window.FindName("lblModalField2");
            _borderModalField2 = (FrameworkElement)_window.FindName("borderModalField2");
            _txtModalField2 = (TextBox)_window.FindName("txtModalField2");
            _lblModalField3 = (TextBlock)_window.FindName("lblModalField3");
            _borderModalField3 = (FrameworkElement)_window.FindName("borderModalField3");
            _txtModalField3 = (TextBox)_window.FindName("txtModalField3");
            _lblModalField4 = (TextBlock)_window.FindName("lblModalField4");
            _borderModalField4 = (FrameworkElement)_window.FindName("borderModalField4");
            _txtModalField4 = (TextBox)_window.FindName("txtModalField4");
            _txtModalError = (TextBlock)_window.FindName("txtModalError");
            _btnModalSubmit = (Button)_window.FindName("btnModalSubmit");

            // Shows the device identity on the activation screen; LoadDatabase has already filled
            // both values.
            _txtMacId.Text = _db.MacId;
            _txtDeviceKey.Text = _db.DeviceKey;
        }

        /// <summary>
        /// Pumps the dispatcher once. It queues a Background-priority callback that ends a nested
        /// frame, then runs that frame, so all higher-priority work, including layout and
        /// rendering, finishes before it returns. Callers use it to make the loading overlay paint
        /// before a blocking network call on the UI thread.
        /// </summary>
        private static void UpdateWpfUi()
        {
            try {
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, 
                    new DispatcherOperationCallback(delegate (object f) {
                        ((DispatcherFrame)f).Continue = false;
                        return null;
                    }), frame);
                Dispatcher.PushFrame(frame);
            } catch {}
        }

        /// <summary>
        /// Shows the overlay with a title and status text and forces it to paint. Loaders call it
        /// again mid-load to update the status.
        /// </summary>
        private static void ShowLoading(string title, string status)
        {
            _txtLoadingTitle.Text = title;
            _txtLoadingStatus.Text = status;
            _gridLoading.Visibility = Visibility.Visible;
            UpdateWpfUi();
        }

        /// <summary>
        /// Hides the overlay and lets the change paint before the caller shows a message box or
        /// more UI.
        /// </summary>
        private static void HideLoading()
        {
            _gridLoading.Visibility = Visibility.Collapsed;
            UpdateWpfUi();
        }

        /// <summary>
        /// Announces the MAC and device key to the portal with a synchronous GET. The response is
        /// ignored, and any failure, including having no network, is swallowed.
        /// </summary>
        private static void RegisterDeviceOnServer()
        {
            try {
                using (WebClient client = new WebClient())
                {
                    client.Headers["User-Agent"] = "VelnoRio/2.4 (Windows Native)";
                    string url = string.Format("https://portal.example/app/api.php?action=register_device&mac={0}&pin={1}&model=Windows+Desktop&version=2.4.0", 
                        Uri.EscapeDataString(_db.MacId), Uri.EscapeDataString(_db.DeviceKey));
                    client.DownloadString(url);
                }
            } catch {}
        }

        /// <summary>
        /// Registers the device, then builds the portal login URL from this device's MAC and key.
        /// It asks the public QR code service for a 260-pixel PNG encoding that URL and saves it
        /// over qrcode.png. Both requests block the UI thread.
        /// </summary>
        private static void UpdateQrCode()
        {
            RegisterDeviceOnServer();
            string url = string.Format("https://portal.example/device/login?mac={0}&key={1}",
                Uri.EscapeDataString(_db.MacId), Uri.EscapeDataString(_db.DeviceKey));
            
            try {
                using (WebClient client = new WebClient())
                {
                    client.Headers["User-Agent"] = "VelnoRio/2.4";
                    string qrApi = "https://api.qrserver.com/v1/create-qr-code/?size=260x260&margin=8&data=" + Uri.EscapeDataString(url);
                    client.DownloadFile(qrApi, _qrFile);
                }
            } catch {}

            // If the download failed but an earlier qrcode.png exists, that older image is shown.
            if (File.Exists(_qrFile))
            {
                try {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri(_qrFile, UriKind.Absolute);
                    // OnLoad reads the file fully and releases it, so the next DownloadFile can
                    // overwrite it. IgnoreImageCache makes WPF decode the new file instead of
                    // reusing a cached image for the same path.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    img.EndInit();
                    _imgQrCode.Source = img;
                } catch {}
            }
        }

        /// <summary>
        /// Leaves the splash screen. It goes to the main app when channels are loaded, otherwise to
        /// the activation screen with a fresh QR code. The skip button, the end or failure of the
        /// video, the 2.5-second timer and the Loaded handler can all reach it, and the flag makes
        /// only the first call act.
        /// </summary>
        private static void EndSplash()
        {
            if (_splashEnded) return;
            _splashEnded = true;
            try { 
                if (_splashTimer != null) _splashTimer.Stop(); 
                _mediaSplash.Stop(); 
            } catch {}
            
            _gridSplashScreen.Visibility = Visibility.Collapsed;
            
            if (_allChannels.Count > 0)
            {
                _gridDeviceActivation.Visibility = Visibility.Collapsed;
                _gridMainApp.Visibility = Visibility.Visible;
            }
            else
            {
                _gridDeviceActivation.Visibility = Visibility.Visible;
                _gridMainApp.Visibility = Visibility.Collapsed;
                UpdateQrCode();
            }
        }

        /// <summary>
        /// Rebuilds the category box as "All (total)", "Favorites (count)", then one entry per
        /// group sorted by name. Each label ends in a count in parentheses, which FilterAndDisplay
        /// strips off again. Channels without a group are counted under Algemeen, the same default
        /// FilterAndDisplay compares against.
        /// </summary>
        private static void PopulateCategories()
        {
            _cmbCategories.Items.Clear();
            
            string allStr = T("all_channels");
            string favStr = T("filter_favs");
            
            _cmbCategories.Items.Add($"{allStr} ({_allChannels.Count})");
            
            int favs = 0;
            Dictionary<string, int> groups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            
            // Groups are keyed case-insensitively, so "news" and "News" merge into one entry under
            // whichever spelling appears first.
            foreach (var ch in _allChannels)
            {
                if (_db.Favorites.Contains(ch.Id)) favs++;
                string g = string.IsNullOrEmpty(ch.Group) ? "Algemeen" : ch.Group;
                if (!groups.ContainsKey(g)) groups[g] = 0;
                groups[g]++;
            }
            
            _cmbCategories.Items.Add($"{favStr} ({favs})");
            
            var sortedGroups = new List<string>(groups.Keys);
            sortedGroups.Sort();
            
            foreach (var g in sortedGroups)
            {
                _cmbCategories.Items.Add($"{g} ({groups[g]})");
            }
            
            // Selecting the first entry raises SelectionChanged once events are wired, which
            // refilters the list. Clearing the items above can raise it with no selection, and
            // FilterAndDisplay then treats the null selection as All.
            _cmbCategories.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds the visible list from _allChannels by category and search text, refreshes every
        /// channel's star fields, and writes the count and status texts.
        /// </summary>
        private static void FilterAndDisplay()
        {
            if (_allChannels.Count == 0)
            {
                _listChannels.ItemsSource = null;
                _txtChannelCount.Text = string.Format(T("channels_count_format"), 0);
                _txtStatusInfo.Text = T("no_channels_loaded");
                return;
            }
            
            // Removes the trailing count. In "News (12)", " (" is at index 4, so cat becomes
            // "News". Using the last occurrence keeps group names that themselves contain " ("
            // whole.
            string sel = _cmbCategories.SelectedItem?.ToString() ?? T("all_channels");
            int p = sel.LastIndexOf(" (");
            string cat = p > 0 ? sel.Substring(0, p) : sel;
            
            string q = _txtSearch.Text?.Trim().ToLower() ?? "";
            List<ChannelItem> filtered = new List<ChannelItem>();
            
            foreach (var ch in _allChannels)
            {
                // Star fields are set on every channel, including ones filtered out below, so they
                // are current whenever a channel appears later.
                bool isFav = _db.Favorites.Contains(ch.Id);
                ch.StarChar = isFav ? "★" : "☆";
                ch.StarBrush = isFav ? "#FFC107" : "#525268";
                
                // The favorites entry is recognized by the current label and by the Dutch and
                // English labels. All is recognized by the current label and the Dutch one. Any
                // other text is treated as a group name and compared with the Algemeen default
                // applied.
                if (cat == T("filter_favs") || cat == "★ Favorieten" || cat == "★ Favorites")
                {
                    if (!isFav) continue;
                }
                else if (cat != T("all_channels") && cat != "Alle Zenders")
                {
                    if (!string.Equals(string.IsNullOrEmpty(ch.Group) ? "Algemeen" : ch.Group, cat, StringComparison.OrdinalIgnoreCase)) continue;
                }
                
                // Search matches a lowercase substring of the title or group, or the channel
                // number exactly. So "5" finds channel 5 and any title containing 5, but channel
                // 15 matches only if its title or group contains 5.
                if (!string.IsNullOrEmpty(q))
                {
                    string t = ch.Title?.ToLower() ?? "";
                    string g = ch.Group?.ToLower() ?? "";
                    string n = ch.Num.ToString();
                    if (!t.Contains(q) && !g.Contains(q) && n != q) continue;
                }
                
                filtered.Add(ch);
            }
            
            _listChannels.ItemsSource = filtered;
            _txtChannelCount.Text = string.Format(T("channels_count_format"), filtered.Count);
            _txtStatusInfo.Text = string.Format(T("channels_shown_format"), filtered.Count, _allChannels.Count);
        }

        /// <summary>
        /// Ends playback and returns the player area to its empty state. The kill is wrapped
        /// because the process may exit between the check and the call, and the process object is
        /// disposed and cleared either way. Both play paths call this first, and the close handlers
        /// call it, so VLC does not outlive the window.
        /// </summary>
        private static void StopStream()
        {
            try { 
                if (_vlcProcess != null && !_vlcProcess.HasExited) 
                { 
                    _vlcProcess.Kill(); 
                } 
            } catch {}
            if (_vlcProcess != null)
            {
                _vlcProcess.Dispose();
                _vlcProcess = null;
            }
            
            try { 
                _mediaFallback.Stop(); 
                _mediaFallback.Visibility = Visibility.Collapsed; 
            } catch {}
            
            _panelOsdTop.Visibility = Visibility.Collapsed;
            _panelOsdBottom.Visibility = Visibility.Collapsed;
            _panelEmptyPlayer.Visibility = Visibility.Visible;
            
            // Clearing this makes the play/pause button do nothing until a new channel is chosen.
            _currentChannel = null;
        }

        /// <summary>
        /// Shows the on-screen display for ch and starts it with VLC when its executable is
        /// present, otherwise with the MediaElement.
        /// </summary>
        private static void PlayStream(ChannelItem ch)
        {
            _currentChannel = ch;
            _panelEmptyPlayer.Visibility = Visibility.Collapsed;
            _panelOsdTop.Visibility = Visibility.Visible;
            _panelOsdBottom.Visibility = Visibility.Visible;
            
            _txtPlayingChannel.Text = $"{ch.DisplayNum}. {ch.Title}";
            _txtPlayingGroup.Text = ch.Group;
            
            _btnPlayPause.Content = T("pause");

            if (!string.IsNullOrEmpty(_vlcPath) && File.Exists(_vlcPath))
            {
                PlayWithVlc(ch.Url, ch.FallbackUrl);
            }
            else
            {
                PlayWithNativeMediaElement(ch.Url);
            }
            // Both play paths begin with StopStream, which clears _currentChannel, so it is
            // assigned again here; the play/pause handler needs it afterwards.
            _currentChannel = ch;
        }

        /// <summary>
        /// Starts a separate VLC process with no interface that draws into the hosted panel.
        /// StopStream runs first so only one player process exists, and the overlays are shown
        /// again because StopStream hid them.
        /// </summary>
        private static void PlayWithVlc(string streamUrl, string fallbackUrl)
        {
            StopStream();
            _panelEmptyPlayer.Visibility = Visibility.Collapsed;
            _panelOsdTop.Visibility = Visibility.Visible;
            _panelOsdBottom.Visibility = Visibility.Visible;
            _mediaFallback.Visibility = Visibility.Collapsed;
            
            try
            {
                // Reading Handle creates the panel's native window if needed. Its numeric value is
                // passed as --drawable-hwnd so VLC renders inside this window.
                IntPtr hwnd = _vlcPanel.Handle;
                // Double quotes are percent-encoded so the URL cannot end the quoted argument
                // early; a"b is passed as a%22b.
                string safeUrl = streamUrl?.Replace("\"", "%22");
                string vlcArgs = $"-I dummy --dummy-quiet --no-video-title-show --video-on-top --drawable-hwnd={hwnd.ToInt64()} --network-caching=1500 --live-caching=1500 --avcodec-hw=any --directx-hw-yuv --no-osd --vout=direct3d11 \"{safeUrl}\"";
                
                var psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = _vlcPath;
                psi.Arguments = vlcArgs;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                
                _vlcProcess = System.Diagnostics.Process.Start(psi);
                _txtStreamEngine.Text = "Engine: VLC Hardware Accelerated (Direct3D11 / NVDEC)";
            }
            catch (Exception)
            {
                // Only a failure to start the process lands here. Playback then moves to the
                // MediaElement, using the fallback URL when one was given, such as the .m3u8
                // address of an Xtream channel.
                PlayWithNativeMediaElement(fallbackUrl ?? streamUrl);
            }
        }

        /// <summary>
        /// Plays url in the WPF MediaElement and marks that engine in the status text.
        /// </summary>
        private static void PlayWithNativeMediaElement(string url)
        {
            StopStream();
            _panelEmptyPlayer.Visibility = Visibility.Collapsed;
            _panelOsdTop.Visibility = Visibility.Visible;
            _panelOsdBottom.Visibility = Visibility.Visible;
            _mediaFallback.Visibility = Visibility.Visible;
            
            try
            {
                // new Uri throws for a null or relative string; the catch shows that error in a
                // message box instead of propagating it.
                _mediaFallback.Source = new Uri(url);
                _mediaFallback.Play();
                _txtStreamEngine.Text = "Engine: Windows Media Foundation (Native D3D)";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fout bij afspelen stream:\n" + ex.Message, "VelnoRio Speler", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private static bool LoadXtreamPlaylist(string server, string user, string pass, string name)
        {
            string cleaned = server.TrimEnd('/', '\\');
            if (!cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
                !cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = "http://" + cleaned;
            }
            
            ShowLoading("Xtream Codes API", T("loading_xtream_cats"));
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers["User-Agent"] = "VelnoRio/2.4 (Windows Native)";
                    
                    // Maps category id to category name. Fetching it is best effort; if the
                    // request fails, every channel falls under Algemeen.
                    Dictionary<string, string> cats = new Dictionary<string, string>();
                    try
                    {
                        string qCat = $"{cleaned}/player_api.php?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}&action=get_live_categories";
                        string rCat = client.DownloadString(qCat);
                        var jCat = _json.Deserialize<List<Dictionary<string, object>>>(rCat);
                        if (jCat != null)
                        {
                            foreach (var item in jCat)
                            {
                                if (item.ContainsKey("category_id") && item.ContainsKey("category_name"))
                                    cats[item["category_id"].ToString()] = item["category_name"].ToString();
                            }
                        }
                    }
                    catch {}
                    
                    // The overlay status is updated between the two requests so the user sees
                    // which stage is running.
                    ShowLoading("Xtream Codes API", T("loading_xtream_channels"));
                    
                    // Unlike the category request, a failure here propagates to the outer catch
                    // and aborts the load, leaving the previous channel list in place.
                    string q = $"{cleaned}/player_api.php?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}&action=get_live_streams";
                    string r = client.DownloadString(q);
                    var list = _json.Deserialize<List<Dictionary<string, object>>>(r);
                    
                    // An empty or unparsable stream list keeps the previous channels and playlist
                    // untouched.
                    if (list == null || list.Count == 0)
                    {
                        HideLoading();
                        MessageBox.Show("Geen live kanalen gevonden op deze server.", "VelnoRio", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    
                    List<ChannelItem> parsed = new List<ChannelItem>();
                    int num = 1;
                    foreach (var item in list)
                    {
                        // The stream id becomes the channel Id used for favorites; a stream
                        // without one gets its position instead. Numbers run from 1 in server
                        // order and print with at least two digits, so 7 becomes "07" and 123
                        // stays "123".
                        string sid = item.ContainsKey("stream_id") ? item["stream_id"].ToString() : num.ToString();
                        string title = item.ContainsKey("name") ? item["name"].ToString() : $"Kanaal {num}";
                        string catId = item.ContainsKey("category_id") ? item["category_id"].ToString() : "";
                        string group = !string.IsNullOrEmpty(catId) && cats.ContainsKey(catId) ? cats[catId] : "Algemeen";
                        
                        // Each channel gets a .ts URL for VLC and an .m3u8 URL that PlayWithVlc
                        // falls back to if VLC cannot be started.
                        string playUrl = $"{cleaned}/live/{Uri.EscapeDataString(user)}/{Uri.EscapeDataString(pass)}/{sid}.ts";
                        string fallbackUrl = $"{cleaned}/live/{Uri.EscapeDataString(user)}/{Uri.EscapeDataString(pass)}/{sid}.m3u8";
                        
                        parsed.Add(new ChannelItem {
                            Id = sid,
                            Title = title,
                            Group = group,
                            Num = num,
                            DisplayNum = num.ToString("D2"),
                            Url = playUrl,
                            FallbackUrl = fallbackUrl
                        });
                        num++;
                    }
                    
                    // The old list is replaced only after parsing finished, so an exception above
                    // never leaves a half-filled list.
                    _allChannels = parsed;
                    
                    // The playlist record keeps the server and credentials so the Sync button can
                    // reload it later. Its key names are the ones that handler reads.
                    var playlistData = new Dictionary<string, object> {
                        { "Type", "xtream" }, { "Name", !string.IsNullOrEmpty(name) ? name : "Xtream IPTV" },
                        { "Server", cleaned }, { "Username", user }, { "Password", pass }
                    };
                    _db.ActivePlaylist = playlistData;
                    SaveDatabase();
                    
                    // Writes the parsed list to the channel cache for the next start. A failed
                    // write is ignored and the load still succeeds.
                    try {
                        var cacheObj = new Dictionary<string, object> { { "Channels", _allChannels } };
                        File.WriteAllText(_cacheFile, _json.Serialize(cacheObj), Encoding.UTF8);
                    } catch {}
                    
                    // The screens switch to the main app, then the category box and list are
                    // rebuilt in that order, since FilterAndDisplay reads the selection
                    // PopulateCategories sets.
                    _txtPlaylistBadge.Text = playlistData["Name"].ToString();
                    _gridDeviceActivation.Visibility = Visibility.Collapsed;
                    _gridModalPlaylist.Visibility = Visibility.Collapsed;
                    _gridMainApp.Visibility = Visibility.Visible;
                    
                    PopulateCategories();
                    FilterAndDisplay();
                    
                    HideLoading();
                    return true;
                }
            }
            catch (Exception ex)
            {
                HideLoading();
                MessageBox.Show("Fout bij laden van Xtream afspeellijst:\n" + ex.Message, "VelnoRio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Reads an M3U from an http(s) URL or a local file and turns each stream line into a
        /// channel. Any other input shows a not-found message and returns false, as do a list with
        /// no channels and any read error.
        /// </summary>
        private static bool LoadM3uPlaylist(string pathOrUrl, string name)
        {
            ShowLoading("M3U Afspeellijst", T("loading_m3u"));
            try
            {
                string content = "";
                if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || 
                    pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        client.Headers["User-Agent"] = "VelnoRio/2.4 (Windows Native)";
                        content = client.DownloadString(pathOrUrl);
                    }
                }
                else if (File.Exists(pathOrUrl))
                {
                    content = File.ReadAllText(pathOrUrl, Encoding.UTF8);
                }
                else
                {
                    HideLoading();
                    MessageBox.Show("Bestand of URL niet gevonden: " + pathOrUrl, "VelnoRio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                
                // Splitting on both CR and LF and dropping empty entries handles Windows and Unix
                // line endings alike.
                string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                List<ChannelItem> parsed = new List<ChannelItem>();
                int num = 1;
                string currentTitle = "";
                string currentGroup = "Algemeen";
                
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    // An #EXTINF line sets the group and title for the next URL line. The group is
                    // the text between group-title=" (13 characters) and the next quote, and the
                    // title is everything after the last comma. For #EXTINF:-1
                    // group-title="News",Channel A, the group is News and the title is Channel A.
                    // Without a comma, or with nothing after it, the title is Kanaal followed by
                    // the number.
                    if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
                    {
                        currentGroup = "Algemeen";
                        int gPos = line.IndexOf("group-title=\"", StringComparison.OrdinalIgnoreCase);
                        if (gPos >= 0)
                        {
                            int endPos = line.IndexOf("\"", gPos + 13);
                            if (endPos > gPos) currentGroup = line.Substring(gPos + 13, endPos - (gPos + 13));
                        }
                        int commaPos = line.LastIndexOf(',');
                        if (commaPos >= 0 && commaPos < line.Length - 1)
                        {
                            currentTitle = line.Substring(commaPos + 1).Trim();
                        }
                        else
                        {
                            currentTitle = $"Kanaal {num}";
                        }
                    }
                    else if (!line.StartsWith("#") && (line.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || line.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        parsed.Add(new ChannelItem {
                            Id = num.ToString(),
                            Title = !string.IsNullOrEmpty(currentTitle) ? currentTitle : $"Kanaal {num}",
                            Group = currentGroup,
                            Num = num,
                            DisplayNum = num.ToString("D2"),
                            Url = line,
                            FallbackUrl = line
                        });
                        num++;
                        // The title is used once, but the group stays until the next #EXTINF line
                        // resets it to Algemeen.
                        currentTitle = "";
                    }
                }
                
                // A source with no http(s) lines, such as an HTML error page, ends here without
                // replacing the current list.
                if (parsed.Count == 0)
                {
                    HideLoading();
                    MessageBox.Show("Geen kanalen gevonden in de M3U lijst.", "VelnoRio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                
                _allChannels = parsed;
                
                // Keeps the original path or URL so the Sync button can reload the same source.
                var playlistData = new Dictionary<string, object> {
                    { "Type", "m3u" }, { "Name", !string.IsNullOrEmpty(name) ? name : "M3U Lijst" }, { "Path", pathOrUrl }
                };
                _db.ActivePlaylist = playlistData;
                SaveDatabase();
                
                try {
                    var cacheObj = new Dictionary<string, object> { { "Channels", _allChannels } };
                    File.WriteAllText(_cacheFile, _json.Serialize(cacheObj), Encoding.UTF8);
                } catch {}
                
                _txtPlaylistBadge.Text = playlistData["Name"].ToString();
                _gridDeviceActivation.Visibility = Visibility.Collapsed;
                _gridModalPlaylist.Visibility = Visibility.Collapsed;
                _gridMainApp.Visibility = Visibility.Visible;
                
                PopulateCategories();
                FilterAndDisplay();
                
                HideLoading();
                return true;
            }
            catch (Exception ex)
            {
                HideLoading();
                MessageBox.Show("Fout bij openen van M3U:\n" + ex.Message, "VelnoRio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Asks the portal which playlist is linked to targetMac, hands it to the Xtream or M3U
        /// loader, and returns that loader's result. silent suppresses this method's own overlay
        /// and messages, though the loaders still show theirs. portalResponse lets the auto-sync
        /// poll pass JSON it already downloaded, so no second request is made.
        /// </summary>
        private static bool SyncVelnoRioPortal(string targetMac, bool silent = false, string portalResponse = null)
        {
            // The MAC is trimmed and uppercased, so "00:1a:79:aa:bb:cc" is looked up as
            // "00:1A:79:AA:BB:CC". The key is always this device's own, even when pairing another
            // MAC.
            string mac = targetMac.Trim().ToUpper();
            string key = _db.DeviceKey;
            
            // In silent mode no overlay appears until a loader is reached, which keeps the
            // activation screen undisturbed while polling.
            if (!silent) ShowLoading(T("loading_sync_title"), T("loading_connecting"));
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers["User-Agent"] = "VelnoRio/2.4 (Windows Native)";
                    
                    string url = string.Format("https://portal.example/app/api.php?action=get_portal&mac={0}&pin={1}", 
                        mac, key);
                    
                    string res = portalResponse ?? client.DownloadString(url);
                    var json = _json.Deserialize<Dictionary<string, object>>(res);
                    
                    // has_portal goes through Convert.ToBoolean, so a JSON true or a nonzero
                    // number counts as linked. A value it cannot convert throws into the catch
                    // below.
                    if (json != null && json.ContainsKey("has_portal") && Convert.ToBoolean(json["has_portal"]))
                    {
                        // server is preferred over host. The Xtream path needs host, user and
                        // password all present. Otherwise an m3u_url is used if present, and with
                        // neither the call falls through to the not-linked message.
                        string pHost = (json.ContainsKey("server") && json["server"] != null) ? json["server"].ToString() : 
                                      ((json.ContainsKey("host") && json["host"] != null) ? json["host"].ToString() : "");
                        string pUser = (json.ContainsKey("username") && json["username"] != null) ? json["username"].ToString() : "";
                        string pPass = (json.ContainsKey("password") && json["password"] != null) ? json["password"].ToString() : "";
                        string pName = (json.ContainsKey("name") && json["name"] != null) ? json["name"].ToString() : "VelnoRio Portaal";
                        
                        if (!string.IsNullOrEmpty(pHost) && !string.IsNullOrEmpty(pUser) && !string.IsNullOrEmpty(pPass))
                        {
                            return LoadXtreamPlaylist(pHost, pUser, pPass, pName);
                        }
                        else if (json.ContainsKey("m3u_url") && json["m3u_url"] != null)
                        {
                            return LoadM3uPlaylist(json["m3u_url"].ToString(), pName);
                        }
                    }
                    
                    // Reached when nothing is linked or the linked record is incomplete; in silent
                    // mode it just returns false.
                    if (!silent)
                    {
                        HideLoading();
                        // Shows the server's message when it sent one, otherwise the localized
                        // not-linked text with the MAC filled in.
                        string msg = (json != null && json.ContainsKey("message") && json["message"] != null) ? 
                            json["message"].ToString() : 
                            string.Format(T("no_playlist_mac"), mac);
                        MessageBox.Show(msg + "\n\n" + T("scan_qr_hint"), "VelnoRio Portaal", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    HideLoading();
                    MessageBox.Show(T("portal_conn_error") + "\n" + ex.Message, "VelnoRio Portaal", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return false;
            }
        }

        /// <summary>
        /// Reconfigures the playlist dialog for the checked mode. Xtream shows server, user,
        /// password and name; M3U shows the location with a browse button plus the name; portal
        /// mode shows only the MAC, prefilled with this device's own. Every call clears what was
        /// typed and resets the defaults. It returns early when the dialog controls are not bound
        /// yet.
        /// </summary>
        private static void UpdateModalFields()
        {
            if (_rbModalXtream == null) return;
            if (_rbModalXtream.IsChecked == true)
            {
                _lblModalField1.Text = T("modal_field1_xtream");
                _btnBrowseM3u.Visibility = Visibility.Collapsed;
                _txtModalField1.Text = "";
                _lblModalField2.Text = T("modal_field2_usr");
                _borderModalField2.Visibility = Visibility.Visible;
                _txtModalField2.Text = "";
                _lblModalField3.Text = T("modal_field3_pwd");
                _borderModalField3.Visibility = Visibility.Visible;
                _txtModalField3.Text = "";
                _lblModalField4.Text = T("modal_field4_name");
                _borderModalField4.Visibility = Visibility.Visible;
                _txtModalField4.Text = "IPTV";
            }
            else if (_rbModalM3u.IsChecked == true)
            {
                _lblModalField1.Text = T("modal_field1_m3u");
                _btnBrowseM3u.Visibility = Visibility.Visible;
                _txtModalField1.Text = "";
                _borderModalField2.Visibility = Visibility.Collapsed;
                _borderModalField3.Visibility = Visibility.Collapsed;
                _lblModalField4.Text = T("modal_field4_name");
                _borderModalField4.Visibility = Visibility.Visible;
                _txtModalField4.Text = "M3U";
            }
            else
            {
                _lblModalField1.Text = T("modal_field1_portal");
                _btnBrowseM3u.Visibility = Visibility.Collapsed;
                _txtModalField1.Text = _db.MacId;
                _borderModalField2.Visibility = Visibility.Collapsed;
                _borderModalField3.Visibility = Visibility.Collapsed;
                _borderModalField4.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Attaches every handler, starts the auto-sync timer, and registers the Loaded handler
        /// that shows the splash and reads the channel cache. It must run after BindUiElements,
        /// because most controls are used here without a null check.
        /// </summary>
        private static void SetupEvents()
        {
            Button btnWinMin = (Button)_window.FindName("btnWinMin");
            Button btnWinMax = (Button)_window.FindName("btnWinMax");
            Button btnWinClose = (Button)_window.FindName("btnWinClose");
            
            // Title-bar buttons of the main view. The maximize button toggles between the normal
            // and maximized states.
            btnWinMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            btnWinMax.Click += (s, e) => { _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; };
            // The stream is stopped before closing so that an external VLC process is killed.
            btnWinClose.Click += (s, e) => { StopStream(); _window.Close(); };
            
            // The activation view has its own title-bar buttons, which are optional in the XAML
            // and therefore null-checked.
            Button actMin = (Button)_window.FindName("btnActWinMin");
            Button actMax = (Button)_window.FindName("btnActWinMax");
            Button actClose = (Button)_window.FindName("btnActWinClose");
            if (actMin != null) {
                actMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            }
            if (actMax != null) {
                actMax.Click += (s, e) => { _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; };
            }
            if (actClose != null) {
                actClose.Click += (s, e) => { StopStream(); _window.Close(); };
            }

            // Dragging anywhere in the window moves it. DragMove throws if the button is no longer
            // down, so that error is ignored.
            _window.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { _window.DragMove(); } catch {} } };

            Button btnModalClose = (Button)_window.FindName("btnModalClose");
            
            _rbModalXtream.Checked += (s, e) => UpdateModalFields();
            _rbModalM3u.Checked += (s, e) => UpdateModalFields();
            _rbModalPortal.Checked += (s, e) => UpdateModalFields();
            _btnBrowseM3u.Click += (s, e) => {
                // The chosen file path goes into the location field; cancelling leaves the field
                // unchanged.
                OpenFileDialog ofd = new OpenFileDialog { Filter = "Afspeellijsten (*.m3u;*.m3u8)|*.m3u;*.m3u8|Alle bestanden (*.*)|*.*" };
                if (ofd.ShowDialog() == true)
                {
                    _txtModalField1.Text = ofd.FileName;
                }
            };
            btnModalClose.Click += (s, e) => _gridModalPlaylist.Visibility = Visibility.Collapsed;
            // Validates the dialog for the checked mode. Validation errors stay inside the dialog;
            // once input passes, the dialog closes before loading, so a failed load reports
            // through a message box.
            _btnModalSubmit.Click += (s, e) => {
                _txtModalError.Visibility = Visibility.Collapsed;
                if (_rbModalXtream.IsChecked == true)
                {
                    string srv = _txtModalField1.Text.Trim();
                    string usr = _txtModalField2.Text.Trim();
                    string pwd = _txtModalField3.Text.Trim();
                    // An empty name falls back to a default label shown in the playlist badge.
                    string nam = !string.IsNullOrEmpty(_txtModalField4.Text.Trim()) ? _txtModalField4.Text.Trim() : "Xtream IPTV";
                    
                    if (string.IsNullOrEmpty(srv) || string.IsNullOrEmpty(usr) || string.IsNullOrEmpty(pwd))
                    {
                        _txtModalError.Text = T("modal_err_req");
                        _txtModalError.Visibility = Visibility.Visible;
                        return;
                    }
                    _gridModalPlaylist.Visibility = Visibility.Collapsed;
                    LoadXtreamPlaylist(srv, usr, pwd, nam);
                }
                else if (_rbModalM3u.IsChecked == true)
                {
                    string loc = _txtModalField1.Text.Trim();
                    string nam = !string.IsNullOrEmpty(_txtModalField4.Text.Trim()) ? _txtModalField4.Text.Trim() : "M3U Lijst";
                    if (string.IsNullOrEmpty(loc))
                    {
                        _txtModalError.Text = T("modal_err_m3u");
                        _txtModalError.Visibility = Visibility.Visible;
                        return;
                    }
                    _gridModalPlaylist.Visibility = Visibility.Collapsed;
                    LoadM3uPlaylist(loc, nam);
                }
                else
                {
                    string mac = _txtModalField1.Text.Trim();
                    // The only MAC check is length. "AABBCCDDEEFF" (12 characters) and
                    // "00:1A:79:AA:BB:CC" (17) pass, while "00:1A:79" (8) does not.
                    if (mac.Length < 12)
                    {
                        _txtModalError.Text = T("modal_err_mac");
                        _txtModalError.Visibility = Visibility.Visible;
                        return;
                    }
                    _gridModalPlaylist.Visibility = Visibility.Collapsed;
                    SyncVelnoRioPortal(mac, false);
                }
            };
            
            // These buttons open the dialog in a chosen mode. UpdateModalFields is also called
            // directly, because Checked does not fire when that radio button was already checked.
            _btnActivateAddDirect.Click += (s, e) => { _rbModalXtream.IsChecked = true; UpdateModalFields(); _gridModalPlaylist.Visibility = Visibility.Visible; };
            _btnNewPlaylist.Click += (s, e) => { _rbModalXtream.IsChecked = true; UpdateModalFields(); _gridModalPlaylist.Visibility = Visibility.Visible; };
            _btnPairOtherMac.Click += (s, e) => { _rbModalPortal.IsChecked = true; UpdateModalFields(); _gridModalPlaylist.Visibility = Visibility.Visible; };
            _btnSyncPortal.Click += (s, e) => SyncVelnoRioPortal(_db.MacId, false);
            // Reloads the saved playlist by its Type: Xtream with the stored server and
            // credentials, M3U with the stored path, and otherwise a portal lookup for this
            // device's MAC.
            _btnSyncNow.Click += (s, e) => {
                if (_db.ActivePlaylist != null && _db.ActivePlaylist.ContainsKey("Type") && _db.ActivePlaylist["Type"].ToString() == "xtream")
                {
                    string srv = _db.ActivePlaylist["Server"].ToString();
                    string usr = _db.ActivePlaylist["Username"].ToString();
                    string pwd = _db.ActivePlaylist["Password"].ToString();
                    string nam = _db.ActivePlaylist.ContainsKey("Name") ? _db.ActivePlaylist["Name"].ToString() : "Xtream IPTV";
                    LoadXtreamPlaylist(srv, usr, pwd, nam);
                }
                else if (_db.ActivePlaylist != null && _db.ActivePlaylist.ContainsKey("Type") && _db.ActivePlaylist["Type"].ToString() == "m3u")
                {
                    string nam = _db.ActivePlaylist.ContainsKey("Name") ? _db.ActivePlaylist["Name"].ToString() : "M3U Lijst";
                    LoadM3uPlaylist(_db.ActivePlaylist["Path"].ToString(), nam);
                }
                else
                {
                    SyncVelnoRioPortal(_db.MacId, false);
                }
            };
            _btnActivateSkip.Click += (s, e) => {
                _gridDeviceActivation.Visibility = Visibility.Collapsed;
                _gridMainApp.Visibility = Visibility.Visible;
            };
            // Copies the MAC and shows the copied label for two seconds. Each click starts its own
            // one-shot timer that restores the copy label.
            _btnCopyMac.Click += (s, e) => {
                try {
                    Clipboard.SetText(_db.MacId);
                    _btnCopyMac.Content = T("copied_btn");
                    var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    t.Tick += (st, et) => { _btnCopyMac.Content = T("copy_btn"); t.Stop(); };
                    t.Start();
                } catch {}
            };
            // Opens, in the default browser, the same login URL the QR code encodes.
            _btnOpenWebPortal.Click += (s, e) => {
                string url = string.Format("https://portal.example/device/login?mac={0}&key={1}",
                    Uri.EscapeDataString(_db.MacId), Uri.EscapeDataString(_db.DeviceKey));
                try { System.Diagnostics.Process.Start(url); } catch {}
            };

            // The placeholder shows only while the box is empty, and every keystroke refilters the
            // list.
            _txtSearch.TextChanged += (s, e) => {
                _txtSearchPlaceholder.Visibility = string.IsNullOrEmpty(_txtSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
                FilterAndDisplay();
            };
            _cmbCategories.SelectionChanged += (s, e) => FilterAndDisplay();
            // Selecting a row starts playback at once; rebuilding ItemsSource clears the selection
            // without starting anything.
            _listChannels.SelectionChanged += (s, e) => {
                if (_listChannels.SelectedItem is ChannelItem ch) PlayStream(ch);
            };
            _btnStop.Click += (s, e) => StopStream();
            // Pausing kills a running VLC process and pauses the MediaElement. Resuming calls
            // PlayStream again, which starts the stream anew rather than continuing from the
            // paused point.
            _btnPlayPause.Click += (s, e) => {
                if (_currentChannel == null) return;
                if (Equals(_btnPlayPause.Content, T("pause")))
                {
                    try { if (_vlcProcess != null && !_vlcProcess.HasExited) _vlcProcess.Kill(); } catch {}
                    try { _mediaFallback.Pause(); } catch {}
                    _btnPlayPause.Content = T("play");
                }
                else
                {
                    PlayStream(_currentChannel);
                }
            };
            // The slider value is rounded for the percent label and scaled to 0..1 for the
            // MediaElement, so 75 sets Volume to 0.75. Only the MediaElement's volume is set here.
            _sliderVolume.ValueChanged += (s, e) => {
                int v = (int)Math.Round(_sliderVolume.Value);
                _txtVolumeVal.Text = v + "%";
                try { _mediaFallback.Volume = v / 100.0; } catch {}
            };
            // Toggles between the maximized and normal window states.
            _btnFullscreen.Click += (s, e) => { _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; };
            // Selects the first category entry that starts with the favorites label or a star.
            // That is normally the favorites entry PopulateCategories puts second.
            _btnFilterFavs.Click += (s, e) => {
                for (int i = 0; i < _cmbCategories.Items.Count; i++)
                {
                    string item = _cmbCategories.Items[i].ToString();
                    if (item.StartsWith(T("filter_favs"), StringComparison.OrdinalIgnoreCase) || item.StartsWith("★", StringComparison.OrdinalIgnoreCase))
                    {
                        _cmbCategories.SelectedIndex = i;
                        return;
                    }
                }
            };
            // The first entry is always All, as PopulateCategories builds it.
            _btnFilterAll.Click += (s, e) => { if (_cmbCategories.Items.Count > 0) _cmbCategories.SelectedIndex = 0; };
            _btnSkipSplash.Click += (s, e) => EndSplash();
            // The splash ends when the video ends, when it fails to load, or through skip;
            // EndSplash's flag makes repeated calls harmless.
            _mediaSplash.MediaEnded += (s, e) => EndSplash();
            _mediaSplash.MediaFailed += (s, e) => EndSplash();
            // Playback is started again once the media has opened.
            _mediaSplash.MediaOpened += (s, e) => { try { _mediaSplash.Play(); } catch {} };

            // Polls the portal every five seconds, but only while the activation screen is up and
            // no load is running.
            _autoSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _autoSyncTimer.Tick += async (s, e) => {
                if (_gridDeviceActivation.Visibility == Visibility.Visible && _gridLoading.Visibility != Visibility.Visible)
                {
                    // The timer is stopped during the poll so that a slow request cannot overlap
                    // with the next tick. It restarts afterwards whatever the outcome.
                    _autoSyncTimer.Stop();
                    try {
                        using (WebClient client = new WebClient())
                        {
                            client.Headers["User-Agent"] = "VelnoRio/2.4 (AutoSync)";
                            string url = string.Format("https://portal.example/app/api.php?action=get_portal&mac={0}&pin={1}", 
                                _db.MacId, _db.DeviceKey);
                            // The download runs on a worker thread so the UI stays responsive, and
                            // the handler resumes on the UI thread afterwards.
                            string res = await System.Threading.Tasks.Task.Run(() => client.DownloadString(url));
                            var json = _json.Deserialize<Dictionary<string, object>>(res);
                            // Screen state is checked again after the await, because the user may
                            // have loaded a playlist or started a load in the meantime. The
                            // downloaded response is passed on so that SyncVelnoRioPortal does not
                            // fetch it again.
                            if (json != null && json.ContainsKey("has_portal") && Convert.ToBoolean(json["has_portal"])
                                && _gridDeviceActivation.Visibility == Visibility.Visible && _gridLoading.Visibility != Visibility.Visible)
                            {
                                _txtAutoSyncStatus.Text = T("auto_sync_found");
                                _txtAutoSyncStatus.Foreground = System.Windows.Media.Brushes.Yellow;
                                UpdateWpfUi();
                                SyncVelnoRioPortal(_db.MacId, true, res);
                            }
                        }
                    } catch {}
                    _autoSyncTimer.Start();
                }
            };
            _autoSyncTimer.Start();
            
            // Runs once the window is shown. It refreshes the QR code, starts the splash video if
            // one exists, and restores channels from the cache.
            _window.Loaded += (s, e) => {
                UpdateQrCode();
                string vid = Path.Combine(_appDir, "assets", "intro.mp4");
                if (File.Exists(vid))
                {
                    _gridSplashScreen.Visibility = Visibility.Visible;
                    _gridMainApp.Visibility = Visibility.Collapsed;
                    _gridDeviceActivation.Visibility = Visibility.Collapsed;
                    try {
                        _mediaSplash.Source = new Uri(vid);
                        _mediaSplash.Play();
                    } catch {}
                    // The splash ends after 2.5 seconds whatever the video's length.
                    _splashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                    _splashTimer.Tick += (st, et) => EndSplash();
                    _splashTimer.Start();
                }
                else
                {
                    // Without a video, EndSplash is queued instead of called. The cache restore
                    // below therefore finishes first, and EndSplash sees the loaded channels when
                    // it chooses between the main app and the activation screen.
                    _window.Dispatcher.BeginInvoke(new Action(EndSplash));
                }
                
                // JavaScriptSerializer turns the Channels array into an ArrayList of dictionaries.
                // Id, Title, Num, DisplayNum and Url are required; if one is missing, the lookup
                // throws and the catch discards the whole cache. Group and FallbackUrl have
                // defaults.
                if (File.Exists(_cacheFile))
                {
                    try {
                        string raw = File.ReadAllText(_cacheFile, Encoding.UTF8);
                        var obj = _json.Deserialize<Dictionary<string, object>>(raw);
                        if (obj != null && obj.ContainsKey("Channels"))
                        {
                            System.Collections.ArrayList arr = (System.Collections.ArrayList)obj["Channels"];
                            List<ChannelItem> loaded = new List<ChannelItem>();
                            foreach (Dictionary<string, object> dict in arr)
                            {
                                ChannelItem ch = new ChannelItem {
                                    Id = dict["Id"].ToString(),
                                    Title = dict["Title"].ToString(),
                                    Group = dict.ContainsKey("Group") ? dict["Group"].ToString() : "Algemeen",
                                    Num = Convert.ToInt32(dict["Num"]),
                                    DisplayNum = dict["DisplayNum"].ToString(),
                                    Url = dict["Url"].ToString(),
                                    FallbackUrl = dict.ContainsKey("FallbackUrl") ? dict["FallbackUrl"].ToString() : dict["Url"].ToString()
                                };
                                loaded.Add(ch);
                            }
                            // An empty cache leaves _allChannels empty, so EndSplash shows the
                            // activation screen.
                            if (loaded.Count > 0)
                            {
                                _allChannels = loaded;
                                PopulateCategories();
                                FilterAndDisplay();
                                if (_db.ActivePlaylist != null && _db.ActivePlaylist.ContainsKey("Name"))
                                {
                                    _txtPlaylistBadge.Text = _db.ActivePlaylist["Name"].ToString();
                                }
                            }
                        }
                    } catch {}
                }
            };
            
            // Stops polling and kills any VLC process once the window is gone.
            _window.Closed += (s, e) => {
                try { if (_autoSyncTimer != null) _autoSyncTimer.Stop(); } catch {}
                StopStream();
            };
        }
    }
}
