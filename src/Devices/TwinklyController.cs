using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
  public class TwinklyController : IDisposable
  {
    #region CONSTANTS
    #region Modes
    // These values match what the API expects.
    public const string modeOff = "off";
    public const string modeColor = "color";
    public const string modeMovie = "movie";
    public const string modeEffect = "effect";
    public const string modePlaylist = "playlist";
    public const string modeDemo = "demo";
    public const string modeRealTime = "rt";
    #endregion Modes

    #region Codes
    public const int codeOk = 1000; // success code used by API
    #endregion
    #endregion 


    #region PROPERTIES
    private SOLNOTECTwinkly owner;                          // owner (instance)
    public SOLNOTECTwinkly Owner { get => owner; }
    private void SetOwner(SOLNOTECTwinkly b) => owner = b;

    /// <summary>
    /// MAC address for this controller, with nothing but the digits,
    /// in lower-case for consistency to aid in comparisons that
    /// would not be case-sensitive
    /// </summary>
    private string macAddress = string.Empty;
    public string MAC { get => macAddress; }
    private void SetMac(string b) => macAddress = b;

    /// <summary>
    /// IP address discovered for this controller, blank means we
    /// have no address right now for this controller.
    /// </summary>
    private string ipAddress = string.Empty;
    public string Address { get => ipAddress; }
    private void SetAddress(string b) => ipAddress = b;

    /// <summary>
    /// Port associated with this controller
    /// </summary>
    private int portNumber = 0;
    public int Port { get => portNumber; }
    private void SetPort(int b) => portNumber = b;

    /// <summary>
    /// Name associated with the controller.  Not to be confused
    /// with it's movies or light.  This name is the LED Device
    /// name that was provided to the controller.
    /// </summary>
    private string deviceName = string.Empty;
    public string Name { get => deviceName; }
    private void SetName(string b) => deviceName = b;

    /// <summary>
    /// The firmware version is the detailed firmware version of
    /// the controller (embedded software the hardware uses)
    /// </summary>
    private string firmware = string.Empty;
    public string Firmware { get => firmware; }
    private void SetFirmware(string b) => firmware = b;

    /// <summary>
    /// Investigation into the meaning behind the product code from
    /// documentation has led me to believe it is a direct reference
    /// to the type of hardware you are communicating wtih.  We can 
    /// learn a lot about our product this way which includes the 
    /// stringlight and the number of LEDs the product uses
    /// </summary>
    private string productCode = string.Empty;
    public string ProductCode { get => productCode; }
    private void SetProductCode(string b) => productCode = b;

    /// <summary>
    /// The LED Profile describes more about the LEDs themselves.
    /// Providing a hint around if the hardware is just RGB or if it
    /// is in fact RGBW
    /// </summary>
    private string ledProfile = string.Empty;
    public string LedProfile { get => ledProfile; }
    private void SetLedProfile(string b) => ledProfile = b;

    /// <summary>
    /// The LED Count tells your how many LEDs this stringlight contains
    /// it's important to know this to allow you to send individual LED
    /// commands in the future.  This information should have been found
    /// inside the controllers productCode (but apparently not all do)
    /// </summary>
    private int ledCount = 0;
    public int LedCount { get => ledCount; }
    private void SetLedCount(int b) => ledCount = b;

    /// <summary>
    /// Some controllers have movies/settings set within them that can
    /// be referenced and activated.  You'll find that the light this
    /// object references is then populated with additional details 
    /// such as what movies and/or effects and other props it knows
    /// about.
    /// </summary>
    public List<TwinklyMovie> Movies
    {
      get
      {
        // A copy is returned, so callers can iterate without holding devicesLock. The movie
        // objects themselves are shared.
        lock (devicesLock)
          return movieList.ToList();
      }
    }
    private readonly List<TwinklyMovie> movieList = new List<TwinklyMovie>();

    /// <summary>
    /// every controller has a single light inside it.  This is it so long
    /// as it is seen as a device at this time and we know about it.
    /// </summary>
    private TwinklyLight currentLight;
    public TwinklyLight Light { get => currentLight; }
    private void SetLight(TwinklyLight b) => currentLight = b;
    #endregion 

    #region RUNTIME PROPERTIES
    /// <summary>
    /// An access token to reference the API with.  We only capture this
    /// if we really need it... we only ask for it when an authenticated
    /// request needs it or we receive a 401 (unauthorized) 
    /// </summary>
    private string accessToken = string.Empty;
    public string Token { get => accessToken; }
    private void SetToken(string b) => accessToken = b;

    /// <summary>
    /// A simple boolean flag set and reset when the controller is available
    /// on the network.
    /// </summary>
    private bool online = false;
    public bool isOnline { get => online; }
    private void SetOnline(bool b) => online = b;

    /// <summary>
    /// This is populated after the controller has been found and reveals
    /// that this controller supports brightness
    /// </summary>
    private bool brightnessSupported = false;
    public bool hasBrightness { get => brightnessSupported; }
    private void SetHasBrightness(bool b) => brightnessSupported = b;

    /// <summary>
    /// This is populated after the controller has been found and reveals
    /// that this controller supports color mixing
    /// </summary>
    private bool colorSupported = false;
    public bool hasColor { get => colorSupported; }
    private void SetHasColor(bool b) => colorSupported = b;

    /// <summary>
    /// This is populated after the controller has been found and reveals
    /// that this controller has movies preset that can be displayed
    /// </summary>
    private bool moviesSupported = false;
    public bool hasMovies { get => moviesSupported; }
    private void SetHasMovies(bool b) => moviesSupported = b;

    public bool isRGBW { get => LedProfile == ap.lb(-837164360); }

    /// <summary>
    /// When Callbacks are used for console messages
    /// </summary>
    private Action<string> consoleCallback;
    #endregion

    #region PRIVATE MEMBERS
    internal readonly object syncRoot = new object();    // thread safety
    private SOLNOTEC.Support.SOLNOTECHttp httpClient;          // http communication       
    private bool skipLedMode = false;                    // light handler
    private bool skipBrightness = false;                 //   "
    private bool skipColor = false;                      //   "
    private bool skipMovies = false;                     //   "
    private volatile bool isShuttingDown = false;        // shutdown 
    private readonly object devicesLock = new object();  // thread safety for devices
    private readonly List<SOLNOTECBaseDevice> reportedDevices = new List<SOLNOTECBaseDevice>();
    #endregion

    internal TwinklyController(SOLNOTECTwinkly owner, string mac, string address, int port)
    {
      SetOwner(owner);
      SetMac(CleanMac(mac));
      SetAddress(address);
      SetPort(port);

      // This placeholder name lasts until a refresh reads the controller's own name.
      SetName(ap.lb(-837164373) + address);
      AllocateHttp();
    }

    /// <summary>
    /// To String Method (used for debug
    /// </summary>
    public override string ToString()
    {
      return string.Format(ap.lb(-837164403),
        MAC, Address, Port, Name, ProductCode, LedProfile, LedCount, Firmware, isOnline ? ap.lb(-837164222) : ap.lb(-837164212));
    }

    public void Dispose()
    {
      // Debug
      consoleCallback?.Invoke(ap.lb(-837164207) + Address);
      // The flag is volatile and set before taking the lock, so SendJson, RefreshInternal and
      // AllocateHttp return early instead of working with a client being disposed.
      isShuttingDown = true;   // assist with early shutdown

      lock (syncRoot)
      {
        httpClient?.Dispose();
        httpClient = null;
        // The token is cleared with the client because a new client starts without the header.
        SetToken(string.Empty);
      }
    }

    /// <summary>
    /// setConsole - Associates the console for debugging
    /// </summary>
    internal void setConsole(Action<string> value)
    {
      // Assign callback
      consoleCallback = value;

      // Local copies keep a concurrent reallocation from swapping the objects between the null
      // check and the assignment.
      var http = httpClient;  // copy reference
      var light = Light;      // copy reference
      if (http != null) http.onConsole = value;
      if (light != null) light.onConsole = value;

      // Assign callback to movies
      foreach (var movie in Movies) movie.onConsole = value;
    }

    /// <summary>
    /// Allocates/Re-allocates our controller if we need to communicate to
    /// the hardware
    /// </summary>
    private void AllocateHttp()
    {
      // Debug
      consoleCallback?.Invoke(string.Format(ap.lb(-837164240), Address, Port));

      // Don't Allocate Http anymore if we're told to shutdown
      if (isShuttingDown) return;

      // Thread lock
      lock (syncRoot)
      {
        // verify our HTTP communication is open
        httpClient?.Dispose();
        httpClient = new SOLNOTEC.Support.SOLNOTECHttp(false, true)
        {
          onConsole = consoleCallback,
          onException = Owner.onException
        };
        httpClient.Link(string.Format(ap.lb(-837164056), Address, Port), 5, ap.lb(-837164082));
        // A new client carries no token header, so Token is emptied to force a login.
        SetToken(string.Empty);
      }
    }

    /// <summary>
    /// Updates our controller (when it's also needed to be changed) and
    /// so is everything attached to it.
    /// </summary>
    internal void UpdateAddress(string mac, string address, int port)
    {
      // Debug
      consoleCallback?.Invoke(string.Format(ap.lb(-837164073), mac, address, port));

      // The MAC is filled only while empty and is never replaced here.
      if (MAC == string.Empty && !string.IsNullOrEmpty(mac)) SetMac(CleanMac(mac));

      // Handle early exit
      if (address == Address && port == Port) return;

      // Thread Lock
      lock (syncRoot)
      {
        SetAddress(address);
        SetPort(port);
        AllocateHttp(); // re-allocate our http communication

        // Update
        var light = Light;
        if (light != null) light.Address = address;
        foreach (var movie in Movies) movie.Address = Address;
      }
    }

    /// <summary>
    /// Cleans up a MAC Address structure for use based on our conventions
    /// </summary>
    internal static string CleanMac(string value)
    {
      // Null becomes empty. Two separator strings are removed, then the result is trimmed and
      // lower-cased so MACs compare exactly.
      return (value ?? string.Empty).Replace(ap.lb(-837164149), string.Empty).Replace(ap.lb(-837162185), string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// True when the cleaned name is this controller's MAC, false for an empty name
    /// </summary>
    internal bool hasKey(string name)
    {
      var mac = CleanMac(name);
      return mac != string.Empty && mac == MAC;
    }

    /// <summary>
    /// True when this controller is at the address and port
    /// </summary>
    internal bool hasEndpoint(string host, int port)
    {
      return host == Address && port == Port;
    }

    /// <summary>
    /// The controller's end point as address:port
    /// </summary>
    public string endpoint { get => Address + ":" + Port; }

    /// <summary>
    /// This is controller handling wrapper around Making a API change
    /// with our HTTP Class.  This controller wraps it with the ability
    /// to detect when the communication is lost and allows us to 
    /// classify it appropriately as off line
    /// </summary>
    private string SendRequest(string requestName, string url, string content, out int status)
    {
      consoleCallback?.Invoke(ap.lb(-837164157) + requestName + ap.lb(-837162126) + Address + ap.lb(-837162126) + url + ap.lb(-837162126) + content);

      var http = httpClient;
      if (http == null)
      {
        status = 0;
        return null;
      }

      // Null content sends a GET. Any other content, even an empty string, sends a POST.
      var response = (content == null ? http.getString(url, 1) : http.postString(url, content, null, ap.lb(-837164082)));
      // A status of 0 means no answer at all. Every caller treats 0 as loss of communication and
      // any other value as an HTTP reply.
      status = (http.Answered ? http.Status : 0);

      if (status != 0)
      {
        consoleCallback?.Invoke(string.Format(ap.lb(-837164959), requestName, Address, status, response));
      }
      else
      {
        consoleCallback?.Invoke(ap.lb(-837164968) + requestName + ap.lb(-837162126) + Address + ap.lb(-837165021) + http.NoAnswerReason);
      }

      // And return our response
      return (http.Succeeded ? response : null);
    }

    /// <summary>
    /// Performs the login handshake with the controller and stores the
    /// resulting access token for all future communication
    /// </summary>
    private bool Login(out int status)
    {
      consoleCallback?.Invoke(ap.lb(-837164998) + Address);

      SetToken(string.Empty);    // always clear token when we re-try
      var http = httpClient;
      if (http == null)
      {
        status = 0;
        return false;
      }

      // The default header is emptied before the handshake, so the first request carries no token
      // from an earlier session.
      http.AddDefaultHeader(ap.lb(-837165029), string.Empty);
      // Two random GUIDs give 32 bytes, which encode to a 44-character Base64 challenge. A new
      // challenge is made on every login.
      var challenge = System.Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
      var tok = ParseJson(SendRequest(ap.lb(-837164828), ap.lb(-837164828), new JObject { { ap.lb(-837164808), challenge } }.ToString(Formatting.None), out status));
      var token = tok?.Value<string>(ap.lb(-837164856)) ?? string.Empty;

      if (token == string.Empty)
      {
        return false;  // unable to verify (mostly internet connectivity issue) ... so we have to retry again later
      }
      else
      {
        // Apply defaults on the header for all future communication
        http.AddDefaultHeader(ap.lb(-837165029), token);
      }

      // Build our response json question
      var verifyChallenge = new JObject();
      var responseChallenge = tok.Value<string>(ap.lb(-837164883));
      if (responseChallenge is string && responseChallenge != string.Empty)
      {
        verifyChallenge[ap.lb(-837164883)] = responseChallenge;
      }

      // If verification fails, the header is emptied again and Token stays empty. The next
      // SendJson with autoLogin then retries the whole handshake instead of reusing an unverified
      // token.
      if (!IsOk(ParseJson(SendRequest(ap.lb(-837164876), ap.lb(-837164876), verifyChallenge.ToString(Formatting.None), out status))))
      {
        http.AddDefaultHeader(ap.lb(-837165029), string.Empty);
        return false;
      }

      // Store our header change
      SetToken(token);

      // Debug response
      consoleCallback?.Invoke(ap.lb(-837164968) + Address + ap.lb(-837164917));
      return true;
    }

    /// <summary>
    /// A wrapper around SendRequest() that handles json return objects for us to
    /// attempt to auto-login when a 401 is returned.
    /// </summary>
    private JObject SendJson(string requestName, string url, JObject content, out int status, bool autoLogin)
    {
      // Debug
      consoleCallback?.Invoke(ap.lb(-837164691) + requestName + ap.lb(-837162126) + Address + ap.lb(-837162126) + url);

      status = 0; // initialize

      // Early Abort Checking
      if (isShuttingDown)
      {
        return null;
      }

      // Log in first when we don't have a token yet
      if (autoLogin && Token == string.Empty && !Login(out status)) return null;

      var strContent = (content == null ? null : content.ToString(Formatting.None));
      var response = SendRequest(requestName, url, strContent, out status);
      // Only one retry follows a 401. If the retried request fails too, its result goes back to
      // the caller, so this never loops.
      if (autoLogin && status == 401)
      {
        // Enforce our login
        consoleCallback?.Invoke(ap.lb(-837164968) + requestName + ap.lb(-837162126) + Address + ap.lb(-837164685));
        if (!Login(out status)) return null;

        // Re-attempt with new token
        response = SendRequest(requestName, url, strContent, out status);
      }

      // Re-analyze our response
      return ParseJson(response);
    }

    /// <summary>
    /// Parses a JSON response data from the controller into JsonContent
    /// </summary>
    private JObject ParseJson(string value)
    {
      // Debug
      consoleCallback?.Invoke(string.Format(ap.lb(-837164757), Address, value?.Length));

      try
      {
        value = (value ?? string.Empty).Trim();

        // Text without the expected leading character gives null without an exception. Parse
        // errors go to onException and also give null.
        return (!value.StartsWith(ap.lb(-837164799)) ? null : JObject.Parse(value));
      }
      catch (Exception e)
      {
        Owner.onException?.Invoke(ap.lb(-837164775) + Address, e);
      }
      return null;  // a precaution
    }

    /// <summary>
    /// validates if our content has our ok status
    /// </summary>
    private static bool IsOk(JObject json)
    {
      // A null object or a missing code both give false. The code is read as a number and compared
      // with codeOk.
      return (json == null ? false : (long?)json[ap.lb(-837164546)] == codeOk);
    }

    /// <summary>
    /// Refresh the state of our controller and the things attached to it
    /// </summary>
    internal bool doConnect()
    {
      // Building our resultant content we will return to
      // the caller :)
      consoleCallback?.Invoke(ap.lb(-837164557) + Address);

      // Our resultant content 
      var refreshList = new List<SOLNOTECBaseDevice>();
      var result = false;

      try
      {
        // We're talking to an API here, and would like to avoid locking the
        // Master controller for too long, so we're making a note of what 
        // has changed as it happens
        lock (syncRoot) result = RefreshInternal(refreshList);
      }
      catch (Exception e)
      {
        Owner.onException?.Invoke(ap.lb(-837164557) + Address, e);
      }

      // Process our unique items in our refresh list
      // This is what handles the tracking of what is a device and
      // what isn't.  Most notably this list is populated with any
      // movie that is known to the dictionary
      foreach (var v in refreshList.Distinct()) UpdateDevice(v);

      // Return our result
      return result;
    }

    private bool RefreshInternal(List<SOLNOTECBaseDevice> refreshList)
    {
      // Debug
      consoleCallback?.Invoke(ap.lb(-837164590) + Address);

      // Early Exit
      if (isShuttingDown)
      {
        return false;
      }

      int status;
      JObject json = SendJson(ap.lb(-837164624), ap.lb(-837164624), null, out status, false);
      if (status == 0)
      {
        SetAvailability(false, refreshList);
        return false;
      }
      else if (!IsOk(json))
      {
        // Set flag as offline
        SetAvailability(false, refreshList);
        return false;
      }

      // If we haven't fully acquired our details, now would be a good
      // time to do so
      var mac = CleanMac(json.Value<string>(ap.lb(-837164666)));
      // The first MAC learned is passed to the owner. A true result stops the refresh before the
      // MAC is stored.
      if (mac != string.Empty && MAC == string.Empty)
      {
        if (Owner.doControllerEndpointChange(this, mac))
        {
          // Bad Controller... likely corruption
          return false;
        }
      }
      else if (mac != string.Empty && MAC != string.Empty && mac != MAC)
      {
        // DHCP has given this controller a new IP
        consoleCallback?.Invoke(ap.lb(-837164968) + Address + ap.lb(-837164648) + mac + ap.lb(-837163418) + MAC + ap.lb(-837163401));

        // Set flag as offline
        SetAvailability(false, refreshList);

        // Initiate an IP re-assignment.  Thread is paused while we perform it
        Owner.doControllerDiscoveryReply(mac, Address, Port);

        // Return failure, leaves this Ctrl as offline
        return false;
      }

      if (mac != string.Empty) SetMac(mac);

      // Realistically, once we've got a MAC, everything else probably
      // falls into place really easy from here.  Let's break down
      // the data and extract more from it
      var reportedName = (json.Value<string>(ap.lb(-837163441)) ?? string.Empty).Trim();
      // With no name from the controller, the prefix is followed by the last four MAC digits in
      // upper case. For example, "a1b2c3d4e5f6" gives "E5F6". A MAC shorter than four characters
      // falls back to the address.
      SetName(reportedName != string.Empty ? reportedName : ap.lb(-837164373) + (MAC.Length < 4 ? Address : MAC.Substring(MAC.Length - 4).ToUpperInvariant()));
      // A missing field keeps the value already held, so a partial reply never blanks known
      // details.
      SetProductCode(json.Value<string>(ap.lb(-837163431)) ?? ProductCode);
      // The profile is trimmed and upper-cased here, which is the form isRGBW and the colour check
      // compare against.
      SetLedProfile((json.Value<string>(ap.lb(-837163478)) ?? LedProfile).Trim().ToUpperInvariant());
      SetLedCount((int?)json[ap.lb(-837163468)] ?? LedCount);

      // Get some extra details (if not already known)
      if (Firmware == string.Empty)
      {
        var jFirmware = SendJson(ap.lb(-837163520), ap.lb(-837163498), null, out status, false);
        if (IsOk(jFirmware))
        {
          SetFirmware(jFirmware.Value<string>(ap.lb(-837163520)) ?? string.Empty);
        }
      }

      // Flag that we're online
      SetAvailability(true, refreshList);

      // Our Light (updates to it can reside here)
      string mode = null;
      long? brightness = null;
      JObject color = null;

      if (!skipLedMode)
      {
        // a 'null' value indicates failure
        var jMode = SendJson(ap.lb(-837163295), ap.lb(-837163295), null, out status, true);
        if (status == 0)
        {
          // Internet Communication Failure
          SetAvailability(false, refreshList);
          return false;
        }
        // Skip flags are only ever set, never cleared, so a 404 drops that endpoint for the life
        // of this object.
        if (status == 404)
        {
          // This is the first time we know for a fact that the
          // endpoint doesn't exist.  We can speed up future
          // requests because of this...
          skipLedMode = true;
        }
        // The combined reply can supply mode, colour and brightness at once, which saves the
        // separate colour and brightness requests further down.
        if (IsOk(jMode))
        {
          mode = (jMode[ap.lb(-837163273)] as JObject)?.Value<string>(ap.lb(-837163324));
          color = jMode[ap.lb(-837163303)] as JObject;

          var jMovieInfo = jMode[ap.lb(-837163347)] as JArray;
          // Brightness is taken from the first entry that holds an object under that key. Any
          // later entries are ignored.
          var tempMovie = jMovieInfo?.OfType<JObject>().FirstOrDefault(x => x[ap.lb(-837163357)] is JObject);
          brightness = getBrightness(tempMovie?[ap.lb(-837163357)] as JObject);
        }
      }
      // This fallback runs when the combined request is skipped or gave no mode. A non-OK reply
      // here fails the refresh but leaves the controller online; only status 0 marks it offline.
      if (mode == null)
      {
        var jMode = SendJson(ap.lb(-837163324), ap.lb(-837163338), null, out status, true);
        if (status == 0)
        {
          // Internet Communication Failure
          SetAvailability(false, refreshList);
          return false;
        }
        else if (!IsOk(jMode))
        {
          return false;
        }
        mode = jMode.Value<string>(ap.lb(-837163324));
      }

      var success = true;

      // Our brightness (this portion is handled differently because we could
      // have received a valid value in our jMode request we passed in
      // earlier
      if (!brightness.HasValue && !skipBrightness)
      {
        // a 'null' value indicates failure
        var jBrightness = SendJson(ap.lb(-837164328), ap.lb(-837163385), null, out status, true);
        if (status == 0)
        {
          // Internet Communication Failure
          SetAvailability(false, refreshList);
          return false;
        }
        if (status == 404)
        {
          // This is the first time we know for a fact that the
          // endpoint doesn't exist.  We can speed up future
          // requests because of this...
          skipBrightness = true;
        }
        if (IsOk(jBrightness))
        {
          brightness = getBrightness(jBrightness);
        }

        // A failed read that is not a 404 blocks creation of a new light. An existing light is
        // still updated with what was read.
        if (jBrightness == null && status != 404)
        {
          // we shouldn't update until we can get this information
          success = false;
        }
      }

      // Handle our color mixing scenario
      if (color == null && !skipColor)
      {
        // a 'null' value indicates failure
        var jColor = SendJson(ap.lb(-837163303), ap.lb(-837163154), null, out status, true);
        if (status == 0)
        {
          // Internet Communication Failure
          SetAvailability(false, refreshList);
          return false;
        }
        if (status == 404)
        {
          // This is the first time we know for a fact that the
          // endpoint doesn't exist.  We can speed up future
          // requests because of this...
          skipColor = true;
        }
        if (IsOk(jColor))
        {
          color = jColor;
        }

        if (jColor == null && status != 404)
        {
          // we shouldn't update until we can get this information
          success = false;
        }
      }

      // Check for Movies
      long? movie = null;
      // Movie requests never mark the controller offline, even on status 0. Without a MAC, movie
      // data is not processed.
      if (!skipMovies)
      {
        var jMovies = SendJson(ap.lb(-837163138), ap.lb(-837163138), null, out status, true);
        if (status == 404)
        {
          // This is the first time we know for a fact that the
          // endpoint doesn't exist.  We can speed up future
          // requests because of this...
          skipMovies = true;
        }
        if (IsOk(jMovies) && MAC != string.Empty)
        {
          // Acknowledgement of new support for preset moves
          SetHasMovies(true);
          ProcessMovies(jMovies[ap.lb(-837163138)] as JArray, refreshList);
          if (mode == ap.lb(-837163187))
          {
            // Movie Mode requires a bit more checking
            var jMovieMode = SendJson(ap.lb(-837163199), ap.lb(-837163219), null, out status, true);
            if (IsOk(jMovieMode))
            {
              movie = (long?)jMovieMode[ap.lb(-837163208)];
            }
          }
        }
      }

      // If we don't have a mode set, we cannot proceed
      if (string.IsNullOrEmpty(mode) || MAC == string.Empty) return false;

      // If we haven't already we should process our Light
      bool isNewLight = (Light == null);
      // A new light waits until the brightness and colour reads have not failed, so its capability
      // flags are decided from complete data.
      if (isNewLight && !success)
      {
        // we don't have enough information to create our light yet
        // let's come back... we only need another refresh and we'll
        // have our missing parts
        return false;
      }

      if (isNewLight)
      {
        // Store Brightness State
        SetHasBrightness(brightness.HasValue);

        // Store Color State (only RGBW allows for white channel tweaking right now)
        SetHasColor(color != null && (LedProfile == ap.lb(-837163213) || LedProfile == ap.lb(-837164360)));

        SetLight(new TwinklyLight(this)
        {
          onConsole = consoleCallback,
          onException = Owner.onException
        });
      }

      // The text form is captured before the update so a change can be detected. A new light is
      // not added here because GetUnreportedDevices hands it out.
      var currentText = Light.ToString();
      Light.Name = Name;
      Light.deviceState(mode, brightness, color, movie);
      if (!isNewLight && Light.ToString() != currentText) refreshList.Add(Light);
      return true;
    }

    /// <summary>
    /// Simplifies handling of brightness parsing and segregation
    /// </summary>
    private static long? getBrightness(JObject temp)
    {
      long? brightness = (long?)temp?[ap.lb(-837163259)];
      if (!brightness.HasValue) return null;

      // Brightness is clamped to 0..100, so 150 becomes 100 and -5 becomes 0. When the mode field
      // holds the tested value, 100 is reported whatever the level.
      return (temp.Value<string>(ap.lb(-837163324)) == ap.lb(-837163239) ? 100 : Math.Max(0, Math.Min(100, brightness.Value)));
    }

    /// <summary>
    /// Processes our movies data and generates a list of devices and movies
    /// to track.
    /// </summary>
    private void ProcessMovies(JArray json, List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> devices)
    {
      // Debug
      consoleCallback?.Invoke(string.Format(ap.lb(-837163026), Address, json?.Count));

      // Early abort clause
      if (json == null) return;

      try
      {
        // Some Local Variables
        var refresh = new Dictionary<string, KeyValuePair<int, string>>();

        // Handle our movies (if previously defined)
        foreach (var jMovie in json.OfType<JObject>())
        {
          long? enumeration = (long?)jMovie[ap.lb(-837163208)];
          // Entries with no id or a negative id are skipped.
          if (!enumeration.HasValue || enumeration < 0) continue; // go to next movie

          var name = ( jMovie.Value<string>(ap.lb(-837163069)) ?? string.Empty ).Trim().ToLowerInvariant();
          var label = (jMovie.Value<string>(ap.lb(-837163053)) ?? string.Empty).Trim();
          // The key is the trimmed, lower-cased name, or one formatted from the id when the name
          // is blank. When two entries share a key, the last one wins.
          var key = (name != string.Empty ? name : string.Format(ap.lb(-837163100), enumeration));

          refresh[key] = new KeyValuePair<int, string>((int)enumeration.Value, label);
        }

        // Thread Lock
        lock (devicesLock)
        {
          // Attempt to find Movies to add first
          foreach (var item in refresh.Where(IsNewMovie))
          {
            movieList.Add(new TwinklyMovie(this, item.Key, item.Value.Key, item.Value.Value)
            {
              onConsole = consoleCallback,
              onException = Owner.onException
            });
          }

          // See what should be present vs actually preset
          foreach (var movie in movieList)
          {
            KeyValuePair<int, string> item;

            bool isAvailable = refresh.TryGetValue(movie.Key, out item);
            bool updateTitle = (isAvailable && ((movie.Title != item.Value) || 
              (movie.Name != Name + ap.lb(-837162126) + movie.Label)));
            bool updateIndex = (isAvailable && movie.Index != item.Key);
            
            // Only a change in saved state or title is reported. A change of index alone is
            // applied but not reported.
            if (movie.isSaved != isAvailable || updateTitle || updateIndex)
            {
              // Store our changes
              bool update = (movie.isSaved != isAvailable) || updateTitle;

              // Assign Changes (index first)
              if (isAvailable) movie.movieState(item.Key, item.Value);
              movie.SetSaved(isAvailable);
              // A movie is available only while it is saved and the controller is online.
              movie.isAvailable = (isAvailable && isOnline);
              if (update) devices.Add(movie);
            }
          }
        }
      }
      catch (Exception e)
      {
        Owner.onException?.Invoke(ap.lb(-837163080) + Address, e);
      }
    }

    /// <summary>
    /// Gathers a list of updated devices to report
    /// </summary>
    internal List<SOLNOTECBaseDevice> GetUnreportedDevices()
    {
      // Some Debug
      consoleCallback?.Invoke(ap.lb(-837163116) + Address);

      var devices = new List<SOLNOTECBaseDevice>();

      lock (devicesLock)
      {
        // Each device is handed out once; reportedDevices remembers what has been returned.
        if (Light != null && !reportedDevices.Contains(Light)) devices.Add(Light);
        devices.AddRange(movieList.Where(IsNotReported));
        reportedDevices.AddRange(devices);
      }
      
      return devices;
    }

    /// <summary>
    /// Updates a device that is known to have changed... which
    /// by default always means it is also online.
    /// </summary>
    private void UpdateDevice(SOLNOTECBaseDevice device)
    {
      // Debug
      consoleCallback?.Invoke(string.Format(ap.lb(-837163917), device));

      bool isHandled = false;
      // Only devices already handed out through GetUnreportedDevices are forwarded as updates.
      // Others wait to be picked up there.
      lock (devicesLock) isHandled = reportedDevices.Contains(device);
      if (isHandled) Owner.doLightUpdate(device);
    }

    /// <summary>
    /// Assigns the controller to be offline (or restores it) from an
    /// availability perspective
    /// </summary>
    private void SetAvailability(bool value, List<SOLNOTECBaseDevice> refreshList)
    {
      // Debug
      consoleCallback?.Invoke(string.Format(ap.lb(-837163985), Address, value));

      // Nothing is added to refreshList unless the state actually changes, so repeated offline
      // results do not re-report devices.
      if (isOnline == value) return; // Handle early exit
      SetOnline(value);
      // Going offline drops the token, which forces a fresh login on the next authenticated
      // request.
      if (!value) SetToken(string.Empty); // Reset Token

      // The flag is dirty anyway, but this will help optimize the 
      // isOnline() call.  We want to ensure we get a property value
      // and not a minor compute more or less
      lock (devicesLock)
      {
        if (Light != null)
        {
          Light.isAvailable = value;
          refreshList.Add(Light);
        }
        foreach (var movie in movieList)
        {
          // A movie that is not saved stays unavailable even while the controller is online.
          movie.isAvailable = (value && movie.isSaved);
          refreshList.Add(movie);
        }
      }
      // Debug
      consoleCallback?.Invoke(ap.lb(-837164968) + Address + ap.lb(-837162126) + (value ? ap.lb(-837164222) : ap.lb(-837164212)));
    }

    internal bool throughputModeSet(string value)
    {
      // Debug
      consoleCallback?.Invoke(ap.lb(-837164028) + Address + ap.lb(-837162126) + value);

      return IsOk(SendJson(
        ap.lb(-837163801),
        ap.lb(-837163338),
        new JObject
        {
          { ap.lb(-837163324), value }
        }, out _, true));
    }

    internal bool throughputBrightness(long value)
    {
      // Debug
      consoleCallback?.Invoke(string.Format(ap.lb(-837163788), Address, value));

      return IsOk(SendJson(
        ap.lb(-837163862),
        ap.lb(-837163385),
        new JObject
        {
          { ap.lb(-837163324), ap.lb(-837163855) },
          { ap.lb(-837163897), ap.lb(-837163880) },
          { ap.lb(-837163259), value } // brightness level
        }, out _, true));
    }

    internal bool throughputState(JObject json)
    {
      // Debug
      consoleCallback?.Invoke(ap.lb(-837163888) + Address + ap.lb(-837162126) + json.ToString(Formatting.None));

      return IsOk(SendJson(
        ap.lb(-837163662),
        ap.lb(-837163154),
        json, out _, true));
    }


    internal bool movieSelect(TwinklyMovie movie)
    {
      // Debug
      consoleCallback?.Invoke(string.Format(ap.lb(-837163710), Address, movie));

      // Thread lock
      var success = false;
      var refresh = false;
      try
      {
        lock (syncRoot)
        {
          // The text form allows us to peek at changes later on
          // and determine if something really changed or not
          var light = Light;
          var currentText = (light == null ? null : light.ToString());

          // The movie is selected before the mode is switched. && skips the mode change if the
          // selection fails.
          success = (
            IsOk(SendJson(
              ap.lb(-837163719),
              ap.lb(-837163219),
              new JObject
              {
                { ap.lb(-837163208), movie.Index }
              }, out _, true)) &&
            throughputModeSet(ap.lb(-837163187)));
          if (success) light?.movieState(movie.Index);

          // The light is reported only if its text form changed.
          refresh = (light != null && light.ToString() != currentText);
        }
      }
      catch (Exception e)
      {
        Owner.onException?.Invoke(ap.lb(-837163767) + Address, e);
      }

      // Initiate a refresh of our light only if something actually changed on it
      if (refresh) UpdateDevice(Light);

      // Request a refresh if we need to
      if (!success) RequestRefresh();

      return success;
    }

    internal void RequestRefresh()
    {
      // Debug
      consoleCallback?.Invoke(ap.lb(-837163537) + Address);

      Owner.Refresh();
    }

    /// <summary>
    /// Scans our available movies to determine if we support 
    /// movies set for this controller
    /// </summary>
    internal bool HasSavedMovies()
    {
      lock (devicesLock) return movieList.Any(x => x.isSaved);
    }

    /// <summary>
    /// Defines our private handling of movies
    /// </summary>
    private bool IsNewMovie(KeyValuePair<string, KeyValuePair<int, string>> item)
    {
      // An item counts as new unless an existing movie has its key, ignoring case. A known key
      // with a new index is updated in place by ProcessMovies.
      return movieList.All(x => x.Key.ToLowerInvariant() != item.Key.ToLowerInvariant());
    }

    /// <summary>
    /// Prevents Duplicate Additions
    /// </summary>
    private bool IsNotReported(TwinklyMovie value)
    {
      // Called only while devicesLock is held.
      return !reportedDevices.Contains(value);
    }
  }
}
