/*
 * Records install, launch, conversion and retargeting events for a Unity app by building
 * query-string URLs and sending GET requests to a tracking server, and asks that server whether to
 * open a browser on first launch or show a banner ad. Settings live in one static dictionary
 * mirrored into PlayerPrefs. PropertyGet reads PlayerPrefs only on the thread that ran the
 * constructor, so the constructor preloads the keys in propertyKeys before any request starts. The
 * send methods hand thread methods to Loom.RunAsync; these read the shared properties, add a
 * truncated SHA-256 token of timestamp plus salt to most requests, and catch and log request
 * exceptions. Work that touches Unity goes through Loom.QueueOnMainThread: opening a URL, raising
 * the launch counter and calling the banner callback.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Alrito {
    public class Swatlib {
	/// <summary>
	/// Returned by the public send methods; the shown methods return Success once work is handed
	/// off, without reporting how the request ended.
	/// </summary>
	public const int Success=0;
	public const int Error=1;
	private const string libraryVersionNumber="1.3.0";

	/// <summary>
	/// Receives the ad_url from the display_ad response and the marginBottom passed to bannerShow;
	/// it is invoked through Loom.QueueOnMainThread.
	/// </summary>
	public delegate void BannerShowOnComplete( string url , int mBottom );

	/// <summary>
	/// Bundles the callback and margin so the background banner check can carry both in one object.
	/// </summary>
	private class BannerShowParam{
			public Swatlib.BannerShowOnComplete callback;
			public int marginBottom;

		public BannerShowParam( Swatlib.BannerShowOnComplete clbk , int mgn ){
				callback = clbk;
				marginBottom = mgn;
		}
	}

	/// <summary>
	/// Describes one queued log request. Type picks the endpoint in SendLogThread, id becomes
	/// pattern_id, event_id or cm_id, and param is read only for SEND_EVENT, where it becomes
	/// sales_amount.
	/// </summary>
	private class SendParam{
			public enum Type{
				SEND_LOG,
				SEND_LTV,
				SEND_EVENT,
				SEND_REFERRER
			};
			public Type type;
			public Swatlib parent;
			public string id;
			public string param;

		public SendParam( Type sendTypeIn , Swatlib parentIn ){
				type = sendTypeIn;
				parent = parentIn;
		}

		public SendParam( Type sendTypeIn , Swatlib parentIn, string idIn ){
				type = sendTypeIn;
				parent = parentIn;
				id = idIn;
		}

		public SendParam( Type sendTypeIn , Swatlib parentIn, string idIn, string paramIn ){
				type = sendTypeIn;
				parent = parentIn;
				id = idIn;
				param = paramIn;
		}
	}

	/// <summary>
	/// Keys the constructor preloads from PlayerPrefs on the main thread, so later reads from
	/// background threads find them in the dictionary. Keys set elsewhere, such as SALT or
	/// SWAT_RETARGETING, are not in this list and reach the dictionary only through PropertySet.
	/// </summary>
	public static readonly List<string> propertyKeys = new List<string>{
			"SERVICE_ID",
			"AD_ID",
			"CLIENT_ID_STR",
			"ITEM_ID_STR",
			"MEDIA_ID_STR",
			"USER_IDENTIFIER",
			"OPTIONAL_ITEM_ID_STR",
			"CURRENCY_CODE",
			"PURCHASE_ITEM_ID_STR",
			"PURCHASE_ITEM_UNIT_PRICE",
			"PURCHASE_ITEM_COUNT",
			"PURCHASE_TRANSACT_ID",
			"ACCESS_URI",
			"REFERRAL",
			"OTHER_USER_IDENTIFIER",
			"DI_ID",
			"APP_VERSION",
			"PKG_VERSION",
			"TIMEZONE",
			"DEVICE_STRING",
			"DEVICE_ID",
			"OS_STRING",
			"INSTALL_REFERRER",
			"launches"
	};

	/// <summary>
	/// Shared by every instance and guarded by lock(properties). Holds the in-memory copy of the
	/// values that PropertySet also writes to PlayerPrefs.
	/// </summary>
	private static Dictionary<string, string> properties = new Dictionary<string, string>();

	private const string initLogUrl="https://log.tracking.example/ad/init?";
	private const string addLogUrl="https://log.tracking.example/log/add?";
	private const string addLtvLogUrl="https://log.tracking.example/ad/action?";
	private const string browserCheckUrl="https://log.tracking.example/ad/setting?";
	private const string eventLogUrl="https://log.tracking.example/events/add?";
	private const string adReferrerUrl="https://log.tracking.example/ad/referrer?";
	private const string advertiseUrl="https://log.tracking.example/receive/display_ad?";
	private const string retargetUrl="https://log.tracking.example/ad/retargeting?";
	private static string dummyDiId="000";
	/// <summary>
	/// Managed thread id recorded by the constructor; outside the editor, OnMainThread compares the
	/// current thread against it.
	/// </summary>
	private static int mainThreadId;
	/// <summary>
	/// Set from Application.isEditor in the constructor; in the editor, OnMainThread treats any
	/// thread outside the thread pool as main.
	/// </summary>
	private static bool runOnEditor=false;

	public Swatlib( string serviceId,
			string adId,
			string clientId,
			string mediaId,
			string saltText,
			string urlScheme,
			string urlHost,
			string deviceIdIn ){
		// Stored before SwatConstructor runs, so DeviceIdString finds it there and DEVICE_ID ends
		// up equal to deviceIdIn instead of SystemInfo.deviceUniqueIdentifier.
		PropertySet( "USER_IDENTIFIER" , deviceIdIn );
		SwatConstructor( serviceId , adId, clientId, mediaId, saltText, urlScheme, urlHost );
	}

	public Swatlib( string serviceId,
			string adId,
			string clientId,
			string mediaId,
			string saltText,
			string urlScheme,
			string urlHost ){
		SwatConstructor( serviceId , adId, clientId, mediaId, saltText, urlScheme, urlHost );
	}

	private void SwatConstructor( string serviceId,
			string adId,
			string clientId,
			string mediaId,
			string saltText,
			string urlScheme,
			string urlHost,
			object prefs ){
		SwatConstructor( serviceId, adId, clientId, mediaId, saltText, urlScheme,urlHost );
	}

	private void SwatConstructor( string serviceId,
			string adId,
			string clientId,
			string mediaId,
			string saltText,
			string urlScheme,
			string urlHost ){

		DebugLog("Swatlib:constructor: Run On Mono");
		DebugLog("Swatlib: constructor: RUN_ON_UNITY");
		DebugLog("Swatlib:constructor: "+Type.GetType("Mono.Runtime"));
		DebugLog("Swatlib:Platform: "+Environment.OSVersion.Platform.ToString());

		// Must come before the PropertyGet calls below, because the preload reads PlayerPrefs only
		// when OnMainThread matches this id. The constructor is therefore expected to run on
		// Unity's main thread.
		mainThreadId=Thread.CurrentThread.ManagedThreadId;
		runOnEditor=Application.isEditor;

		// Preload: on the main thread, PropertyGet copies each PlayerPrefs value into the
		// dictionary, empty ones included, so background threads later see launches, PKG_VERSION
		// and the rest.
		foreach( string key in propertyKeys ){
			if( !properties.ContainsKey(key) )
				PropertyGet( key );
		}

		// DeviceString returns the stored value when one exists, so the unconditional set further
		// down rewrites the same string. The model and type are read from SystemInfo only when
		// nothing is stored yet.
		if( string.IsNullOrEmpty(PropertyGet("DEVICE_STRING")) ){
			string devString=DeviceString();
			PropertySet( "DEVICE_STRING", devString );
		}

		PropertySet( "AD_ID" , adId );
		PropertySet( "SERVICE_ID" , serviceId );
		PropertySet( "CLIENT_ID_STR" , clientId );
		PropertySet( "MEDIA_ID_STR" , mediaId );
		// SALT feeds every auth token; PropertySet and PropertyGet show it as *** in their log
		// lines.
		PropertySet( "SALT" , saltText );
		PropertySet( "SCHEME" , urlScheme );
		PropertySet( "URLHOST" , urlHost );
		PropertySet( "DEVICE_ID" , DeviceIdString());
		PropertySet( "DEVICE_STRING" , DeviceString());
		PropertySet( "OS_STRING" , OsString() );
		PropertySet( "DI_ID" , dummyDiId );
	} /* SwatConstructor */

	/// <summary>
	/// Runs the first-launch flow. It returns at once while the stored launches count is above
	/// zero; otherwise it sends any Android install referrer and starts InitThread. launches grows
	/// only after a server check returns status OK, so a failed check lets the flow run again on
	/// the next call.
	/// </summary>
	public int  Init() {
		DebugLog("Swatlib: Init: IN");
		string uniqId;
		if( string.IsNullOrEmpty(PropertyGet("USER_IDENTIFIER")) ){
			uniqId = DeviceIdString();
			PropertySet( "USER_IDENTIFIER", uniqId );
		}

		// PropertyGet yields "0" for a missing launches key, so a fresh install parses to 0
		// instead of throwing.
		int nLaunch=Int32.Parse(PropertyGet("launches"));
		if( nLaunch > 0 ){
			DebugLog("Swatlib:nLaunch:"+nLaunch);
			return Swatlib.Success;
		}
		if( Application.platform == RuntimePlatform.Android ){
			DebugLog("init: InstallReferrer: try to send");
			string referrer=PropertyGet("INSTALL_REFERRER");
			DebugLog("InstallReferrer: Referrer: "+((referrer!=null)?referrer:"NULL"));
			if( referrer!=null && referrer.Length>0 ){
				SendAdReferrer(referrer);
			}
		}

		// InitThread is static and receives this as an object; it reads state through the static
		// properties and calls GetLogParam on that parent.
		Loom.RunAsync(() => {
				DebugLog("Swatlib: LoomRunAsync: IN");
				InitThread(this);
				DebugLog("Swatlib: LoomRunAsync: OUT");
				});
		DebugLog("Swatlib: Init: OUT");
		return Swatlib.Success;
	} /* Init */

	/* Static Method : avoiding reference-cycle */
	private static void InitThread( System.Object parentObj){
		bool shouldLaunchBrowser=false;
		Swatlib parent=(Swatlib)parentObj;

		DebugLog( "Swatlib: InitThread: IN" );
		string timeStr=TimeString();
		string encodedTimeStr=EncodeUrl(timeStr);
		// Auth token: the first 10 lowercase hex characters of SHA-256 over the timestamp string
		// followed by the salt. The same timeStr goes out URL-escaped as timestamp, which pairs
		// the token with the exact string that was hashed.
		string authToken=Sha256hash( timeStr + PropertyGet("SALT")).Substring(0, 10);

		StringBuilder checkUrlCons=new StringBuilder(browserCheckUrl);
		// service_id and ad_id go in exactly as stored, while pkg_version is escaped and added
		// only when non-empty.
		checkUrlCons.Append( "service_id=" + PropertyGet("SERVICE_ID")+
				"&ad_id="+PropertyGet("AD_ID")+
				"&crypt="+authToken+
				"&timestamp="+encodedTimeStr);
		string pkgVersion = PropertyGet("PKG_VERSION");
		if (!string.IsNullOrEmpty(pkgVersion)) checkUrlCons.Append("&pkg_version=" + EncodeUrl( pkgVersion) );

		DebugLog("Swatlib: CheckUrl: "+checkUrlCons.ToString());

		HttpWebRequest request=(HttpWebRequest)HttpWebRequest.Create(checkUrlCons.ToString());
		request.AllowAutoRedirect=true;
		try {
			// Work continues only on a 200 response whose JSON status is "OK". Any other status,
			// or an exception from the request or the parser, leaves launches unchanged.
			using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
				if( response.StatusCode==HttpStatusCode.OK ) {
					using (StreamReader sr=new StreamReader(response.GetResponseStream())) {
						string resText=sr.ReadToEnd();
						SwatJsonParser jsonRootObject=new SwatJsonParser( resText );
						string status=jsonRootObject.GetNamedString("status");
						string trig=jsonRootObject.GetNamedString("launch_browser");
						DebugLog("LaunchBrowser: "+status+": "+trig);
						if( !string.IsNullOrEmpty(status) && status.Equals("OK") ){
							bool launchBrowser;
							// launch_browser must be exactly "1". When it is missing or has any
							// other value, the launch is still counted but no browser opens.
							if( !string.IsNullOrEmpty(trig) && trig.Equals("1") ){
								launchBrowser=true;
							} else {
								launchBrowser=false;
							}
							String encodedScheme=EncodeUrl( PropertyGet("SCHEME") );
							String encodedHost=EncodeUrl( PropertyGet("URLHOST"));
							// Built on the background thread, so GetLogParam sees only dictionary
							// values; keys that were never preloaded or set read as empty and are
							// left out.
							String startUrl=initLogUrl + parent.GetLogParam() + "&crypt=" + authToken + "&timestamp=" + encodedTimeStr
							+"&url_scheme=" + encodedScheme + "&url_host=" + encodedHost;
							DebugLog("init: startBrowser: "+startUrl);
							Loom.QueueOnMainThread(
									() => {
									DebugLog("Loom.QueueOnMainThread: startBrowser: "+startUrl);
									// The increment runs on the main thread, so PropertySet writes
									// PlayerPrefs directly. For example, "0" becomes "1", after
									// which Init and InitShouldExecute stop the flow.
									PropertySet( "launches" ,""+(Int32.Parse(PropertyGet( "launches" ))+1) );
									/* This logic for unity */
									if( launchBrowser )
									Application.OpenURL(startUrl);
									}
									);
						}
					}
				}
			}

		} catch (Exception ex) {
			DebugLog( "InitThread: EXCEPTION "+ex.Message+ex.StackTrace );
		}
		DebugLog("Swatlib: InitThread: OUT: "+ shouldLaunchBrowser);
	} /* initThread */

	/// <summary>
	/// Applies the same test as Init: true only while the stored launches count is zero or below,
	/// which includes a missing key.
	/// </summary>
	public bool  InitShouldExecute() {
		int nLaunch=Int32.Parse(PropertyGet("launches"));
		DebugLog("Swatlib:nLaunch:"+nLaunch);
		if( nLaunch > 0 ){
			return false;
		}
		return true;
	} /* InitShouldExecute */

	/// <summary>
	/// Pulls swat_retargeting and swat_ssid from the URL's query. A URL without swat_retargeting
	/// reaches the other overload with null and clears both stored values. url must be absolute,
	/// because new Uri throws on a relative string.
	/// </summary>
	public int  SendRetargeting( string url ){
		System.Uri uri=new System.Uri( url );
		var query=System.Web.HttpUtility.ParseQueryString( uri.Query );
		return SendRetargeting( query.Get("swat_retargeting"), query.Get("swat_ssid") );
	}

	/// <summary>
	/// The values reach RetargetThread through properties rather than the lambda, so they are set
	/// before the thread starts. A null ssid keeps any SWAT_SSID stored earlier.
	/// </summary>
	public int  SendRetargeting( string cm_id , string ssid ) {
		if( cm_id==null ){
			PropertySet("SWAT_RETARGETING","");
			PropertySet("SWAT_SSID","");
			return Swatlib.Success;
		}
		/* for this version, allways submit */
		PropertySet("SWAT_RETARGETING", cm_id);
		if( ssid != null ){
			PropertySet("SWAT_SSID",ssid);
		}

		Loom.RunAsync(() => {
				DebugLog("Swatlib: LoomRunAsync: IN");
				RetargetThread(this);
				DebugLog("Swatlib: LoomRunAsync: OUT");
				});
		DebugLog("Swatlib: Init: OUT");
		return Swatlib.Success;
	} /* SendRetargeting */

	/* Static Method : avoiding reference-cycle */
	private static void RetargetThread( System.Object parentObj){
		Swatlib parent=(Swatlib)parentObj;

		string mCmId=PropertyGet("SWAT_RETARGETING");
		string mSsid=PropertyGet("SWAT_SSID");
		// swat_ssid is added only when non-empty. For example, SWAT_RETARGETING "abc" with
		// SWAT_SSID "" gives "cm_id=abc".
		string sendData = ((mSsid!=null && mSsid.Length>0)?
				"cm_id="+EncodeUrl(mCmId)+"&swat_ssid="+EncodeUrl(mSsid):"cm_id="+EncodeUrl(mCmId));
		DebugLog( "Swatlib: RetargetingThread: IN: " + sendData );
		string timeStr=TimeString();
		string encodedTimeStr=EncodeUrl(timeStr);
		string authToken=Sha256hash( timeStr + PropertyGet("SALT")).Substring(0, 10);

		string retargetUrlCons=retargetUrl
			+parent.GetLogParam()
			+"&crypt="+authToken
			+"&timestamp="+encodedTimeStr
			+"&"+sendData;

		DebugLog("Swatlib: RetargetUrl: "+retargetUrlCons);

		HttpWebRequest request=(HttpWebRequest)HttpWebRequest.Create(retargetUrlCons);
		request.AllowAutoRedirect=true;
		try {
			using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
				// The response body is never read; a 200 is only logged, and exceptions are caught
				// and logged.
				if( response.StatusCode==HttpStatusCode.OK ) {
					DebugLog("Swatlib: RetargetUrl: Success");
				}
			}
		} catch (Exception ex) {
			DebugLog( "RetargetThread: EXCEPTION "+ex.Message+ex.StackTrace );
		}
	} /* RetargetThread */

	public static void  bannerShow( BannerShowOnComplete callback ) {
		bannerShow( callback, 0 );
	}

	/// <summary>
	/// Static, so it can be called without an instance. The check still reads AD_ID and
	/// USER_IDENTIFIER from the shared properties, which a constructor fills.
	/// </summary>
	public static void  bannerShow( BannerShowOnComplete callback, int marginBottom ){
	     DebugLog("Swatlib:bannerShouldShow:IN");
	     BannerShowParam prm=new BannerShowParam( callback, marginBottom );
	     prm.callback=callback;
	     prm.marginBottom=marginBottom;

	     Loom.RunAsync(() => {
			  DebugLog("Swatlib: LoomRunAsync: IN");
			  bannerCheckThread( prm );
			  DebugLog("Swatlib: LoomRunAsync: OUT");
		  });
	     DebugLog("Swatlib:bannerShouldShow:OUT");
	}

	/* Static Method : avoiding reference-cycle */
	private static void bannerCheckThread( System.Object paramObj){
		BannerShowParam prm=(BannerShowParam)paramObj;

		DebugLog("Swatlib:bannerCheckThread:IN");
		string mAdId=PropertyGet("AD_ID");
		string mUserId=PropertyGet("USER_IDENTIFIER");

		// If either value is empty, nothing is requested and the callback is never invoked.
		if( string.IsNullOrEmpty(mAdId) || string.IsNullOrEmpty(mUserId) ){
			DebugLog("One or more Params are null or empty");
		}else{
			DebugLog("Params("+mAdId+", "+mUserId+")");

			StringBuilder checkUrlCons=new StringBuilder(advertiseUrl);
			// ad_id and user_identifier are appended without escaping.
			checkUrlCons.Append( "&ad_id="+mAdId+"&user_identifier="+mUserId);

			string pkgVersion = PropertyGet("PKG_VERSION");
			if (!string.IsNullOrEmpty(pkgVersion)) checkUrlCons.Append("&pkg_version=" + EncodeUrl( pkgVersion) );

			DebugLog("Swatlib: bannerCheckUrl: "+checkUrlCons.ToString());

			HttpWebRequest request=(HttpWebRequest)HttpWebRequest.Create(checkUrlCons.ToString());
			request.AllowAutoRedirect=true;
			try {
				using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
					if( response.StatusCode==HttpStatusCode.OK ) {
						using (StreamReader sr=new StreamReader(response.GetResponseStream())) {
							string resText=sr.ReadToEnd();
							SwatJsonParser jsonRootObject=new SwatJsonParser( resText );
							DebugLog("DisplayAd: "+jsonRootObject.ToString());
							string status=jsonRootObject.GetNamedString("status");
							string disp=jsonRootObject.GetNamedString("display_ad");
							DebugLog("DisplayAd: "+status+": "+disp);
							// The callback fires only when status is "OK", display_ad is "1" and
							// ad_url is non-empty; every other outcome leaves only a log line.
							if( !string.IsNullOrEmpty(status) && status.Equals("OK") ){
								if( !string.IsNullOrEmpty(disp) && disp.Equals("1") ){
								    string url=jsonRootObject.GetNamedString("ad_url");
								    if( !string.IsNullOrEmpty(url) ){
									DebugLog("DisplayAd: URL: "+url);
									/* Invoke UI Handing */
									Loom.QueueOnMainThread(
										() => {
											DebugLog("Loom.QueueOnMainThread: callback: "+url);
											prm.callback( url, prm.marginBottom );
										}
									);
								    }
								}
							}
						}
					}
				}
			} catch (Exception ex) {
				DebugLog( "checBannerThread: EXCEPTION "+ex.Message+ex.StackTrace );
			}
			DebugLog("Swatlib: checkBannerThread: OUT:");
		}
	} /* bannerCheckThread */

	/// <summary>
	/// Two-argument form for types that carry no extra value; param stays null.
	/// </summary>
	private int  SendEachLog( SendParam.Type sendType, string logId ){
		return SendEachLog( sendType, logId, null );
	}

	private int  SendEachLog( SendParam.Type sendType, string logId, string param ) {
		DebugLog("Swatlib: SendEachLog: IN: "+sendType+": "+logId+": "+param);
		// A new SendParam per call captures type, id and param, so later calls cannot change a
		// request that is already queued.
		Loom.RunAsync(() => {
				DebugLog("Swatlib: RoomRunAsync: SendEachLog: IN");
				SendLogThread(new SendParam( sendType, this, logId, param ));
				DebugLog("Swatlib: RoomRunAsync: SendEachLog: OUT");
			     });
		DebugLog("Swatlib: SendEachLog: OUT");
		return Swatlib.Success;
	} /* SendEachLog */

	/// <summary>
	/// An instance method because it calls GetLogParam. It runs off the main thread, so every
	/// property it reads must already be in the dictionary.
	/// </summary>
	private void  SendLogThread( System.Object paramObj ) {
		DebugLog( "Swatlib: SendLogThread: IN" );
		SendParam prm=(SendParam)paramObj;

		StringBuilder checkUrlCons=null;
		string logParam=GetLogParam();
		string timeStr=TimeString();
		string encodedTimeStr=EncodeUrl(timeStr);
		// Computed for every type, although the SEND_LOG URL does not include it.
		string authToken=Sha256hash( timeStr + PropertyGet("SALT")).Substring(0, 10);

		// The endpoint and the name of the id parameter depend on the type, and every type except
		// SEND_LOG appends crypt and timestamp. prm.id must be non-null: EncodeUrl uses
		// Uri.EscapeDataString, which throws on null, and this switch sits outside the try.
		switch( prm.type ){
			case SendParam.Type.SEND_LOG:
				checkUrlCons=new StringBuilder(addLogUrl + logParam + "&pattern_id=" + EncodeUrl(prm.id));
				break;
			case SendParam.Type.SEND_LTV:
				checkUrlCons=new StringBuilder(addLtvLogUrl + logParam + "&pattern_id=" + EncodeUrl(prm.id));
				checkUrlCons.Append("&crypt="+authToken+"&timestamp="+encodedTimeStr);
				break;
			case SendParam.Type.SEND_EVENT:
				checkUrlCons=new StringBuilder(eventLogUrl + logParam + "&event_id=" + EncodeUrl(prm.id));
				// sales_amount is sent only for a non-empty param; for example,
				// SendEventLog("buy", "500") adds &sales_amount=500.
				if ( !string.IsNullOrEmpty(prm.param) ) checkUrlCons.Append("&sales_amount=" + EncodeUrl(prm.param) );
				checkUrlCons.Append("&crypt="+authToken+"&timestamp="+encodedTimeStr);
				break;
			case SendParam.Type.SEND_REFERRER:
				checkUrlCons=new StringBuilder(adReferrerUrl + logParam + "&cm_id=" + EncodeUrl(prm.id));
				checkUrlCons.Append("&crypt="+authToken+"&timestamp="+encodedTimeStr);
				break;
			default:
				DebugLog("SendLogThread: Type Invalid: "+prm.type);
				break;
		}
		// An unknown type leaves the builder null, so nothing is sent.
		if( checkUrlCons==null ) return;

		DebugLog("SendLogThread: url: "+checkUrlCons.ToString());
		HttpWebRequest request=(HttpWebRequest)HttpWebRequest.Create(checkUrlCons.ToString());
		request.AllowAutoRedirect=true;
		try {
			using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
				if( response.StatusCode==HttpStatusCode.OK ) {
					using (StreamReader sr=new StreamReader(response.GetResponseStream())) {
						string resText=sr.ReadToEnd();
						SwatJsonParser jsonRootObject=new SwatJsonParser( resText );
						// The status is parsed and logged only; callers never receive the result.
						string status=jsonRootObject.GetNamedString("status");
						DebugLog("status: "+status );
						DebugLog("Swatlib: SendLogThread: Response: "+resText );
					}
				}
			}
		} catch (Exception ex) {
			DebugLog( "SendLogThread: EXCEPTION "+ex.Message+ex.StackTrace );
		}

		DebugLog( "Swatlib: SendLogThread: OUT" );
	} /* SendLogThread */

	public int  SendLog( string patternId ) {
		DebugLog("Swatlib: SendEvent IN : "+patternId);
		return SendEachLog(SendParam.Type.SEND_LOG, patternId);
	} /* SendLog */

	/// <summary>
	/// Goes through SendLog, so it uses the SEND_LOG endpoint and pattern_id, not the event
	/// endpoint that SendEventLog uses.
	/// </summary>
	public int  SendEvent( string patternId ){
		return SendLog( patternId );
	}

	public int  SendLtvLog( string patternId ) {
		DebugLog("Swatlib: SendLtvLog IN : "+patternId);
		return SendEachLog( SendParam.Type.SEND_LTV, patternId );
	}

	public int  SendEventLog( string eventId ) {
		return SendEventLog( eventId, null);
	}

	public int  SendEventLog( string eventId, string salesAmount ) {
		DebugLog("Swatlib: SendEventLog IN : "+eventId+" : "+salesAmount);
		return SendEachLog( SendParam.Type.SEND_EVENT, eventId , salesAmount );
	}

	public int  SendAdReferrer( string referr ){
		DebugLog("Swatlib: SendAdReferrer IN : "+referr);
		return SendEachLog( SendParam.Type.SEND_REFERRER, referr );
	}

	/// <summary>
	/// Replaces any existing entry under the lock, then persists the value to PlayerPrefs. On the
	/// main thread this happens directly; on any other thread the write is queued to the main
	/// thread, because PlayerPrefs is called only from there in this class.
	/// </summary>
	public static void PropertySet( string key, string value ){
		string shownValue = "SALT".Equals(key) ? "***" : value;
		DebugLog("PropertySet: ("+key+" : "+shownValue+")");
		lock( properties ){
			if( properties.ContainsKey(key) ){
				properties.Remove(key);
			}
			properties.Add( key, value );
		}
		if( OnMainThread() ){
			DebugLog("PropertySet: Nonvolatile ("+key+" : "+shownValue+")");
			PlayerPrefs.SetString( key, value );
		}else{
			Loom.QueueOnMainThread(
				() => {
				DebugLog("PropertySet: Loom: Nonvolatile ("+key+" : "+shownValue+")");
				PlayerPrefs.SetString( key, value );
				}
			);
		}
	}

	/// <summary>
	/// Checks the dictionary first. A missing or empty value is then read from PlayerPrefs, but
	/// only on the main thread, and it is cached even when empty. If the value is still empty, the
	/// method returns "" for most keys and "0" for launches, so it never returns null.
	/// </summary>
	public static string PropertyGet( string key ){
		string value=null;
		lock( properties ){
			if( properties.ContainsKey(key) ) value=properties[key];
		}
		if( string.IsNullOrEmpty(value) ){
			if( OnMainThread() ){
				value = PlayerPrefs.GetString( key );
				DebugLog("PropertyGet: Nonvolatile ("+key+" : "+("SALT".Equals(key) ? "***" : value)+")");
				lock( properties ){
					if( properties.ContainsKey(key) )
						properties.Remove(key);
					properties.Add(key, value);
				}
			}else{
				DebugLog("PropertyGet: VALUE not defined but on BG Thread: "+key);
			}
		}
		if( string.IsNullOrEmpty(value) ){
			value = (!key.Equals("launches"))? "": "0";
		}
		DebugLog("PropertyGet: ("+key+" : "+("SALT".Equals(key) ? "***" : value)+")");
		return value;
	}

	public static string LibraryVersion(){
		return libraryVersionNumber;
	}

	/// <summary>
	/// Formats local time as yyyy-MM-ddTHH:mm:ss: followed by the UTC offset without its colon. An
	/// offset of +09:00 is therefore written as +0900, directly after the colon that follows the
	/// seconds.
	/// </summary>
	private static string TimeString(){
		DateTime time=DateTime.Now;
		string timeZone = time.ToString("zzz");
		string timeStr = time.ToString( "yyyy-MM-dd'T'HH:mm:ss:" ) + timeZone.Replace( ":", "" );
		return timeStr;
	}

	private static string Md5hash(string strin) {
		MD5 hash=MD5.Create();
		byte[] buf=hash.ComputeHash(Encoding.Default.GetBytes(strin));
		StringBuilder builder=new StringBuilder();
		for (int i=0;i<buf.Length;i++) builder.Append(buf[i].ToString("x2"));
		string hashStr=builder.ToString();
		DebugLog("MD5: "+strin+" | "+hashStr);
		return hashStr;
	}

	/// <summary>
	/// Hashes the string's Encoding.Default bytes and returns 64 lowercase hex characters, two per
	/// byte; callers keep the first 10.
	/// </summary>
	private static string Sha256hash( string strin ){
		SHA256 hash=SHA256.Create();
		byte[] buf=hash.ComputeHash(Encoding.Default.GetBytes(strin));
		StringBuilder builder=new StringBuilder();
		for (int i=0;i<buf.Length;i++) builder.Append(buf[i].ToString("x2"));
		string hashStr=builder.ToString();
		DebugLog("SHA256: "+hashStr);
		return hashStr;
	}

	/// <summary>
	/// Resolution order: the stored DEVICE_STRING, then model:type from SystemInfo when on the main
	/// thread, otherwise a fixed placeholder. The result is not stored here.
	/// </summary>
	private static string DeviceString() {
		string devString="Unknown Device";
		devString = PropertyGet("DEVICE_STRING");
		if( string.IsNullOrEmpty(devString) ){
			if( OnMainThread() )
				devString=SystemInfo.deviceModel+":"+SystemInfo.deviceType;
			else
				devString="Unknown UNITY Manufacture : Unknown UNITY Model";
		}
		return devString;
	}

	private static string OsString() {
		string osVersion=Environment.OSVersion.ToString();
		DebugLog("OsString: "+Environment.OSVersion.ToString()+" | "+osVersion);
		return osVersion;
	}

	/// <summary>
	/// Prefers the stored USER_IDENTIFIER and falls back to SystemInfo.deviceUniqueIdentifier
	/// without storing it; Init stores that fallback.
	/// </summary>
	private static string DeviceIdString() {
		string deviceUniqId = PropertyGet("USER_IDENTIFIER");
		if( string.IsNullOrEmpty(deviceUniqId) ){
			deviceUniqId=SystemInfo.deviceUniqueIdentifier;
		}
		DebugLog( "DeviceIdString: "+deviceUniqId );
		return deviceUniqId;
	}

	/// <summary>
	/// Joins every non-empty tracked value as escaped name=value pairs in a fixed order. Only
	/// service_id has no leading &amp;, so when SERVICE_ID is empty the result begins with
	/// "&amp;ad_id=", and when all values are empty it is an empty string.
	/// </summary>
	private string GetLogParam() {
		StringBuilder result=new StringBuilder();
		string serviceId = PropertyGet( "SERVICE_ID" );
		if ( !string.IsNullOrEmpty(serviceId) ) result.Append("service_id=" + EncodeUrl(serviceId) );
		string adId = PropertyGet( "AD_ID" );
		if ( !string.IsNullOrEmpty(adId) ) result.Append("&ad_id=" + EncodeUrl(adId) );
		string clientId = PropertyGet( "CLIENT_ID_STR" );
		if ( !string.IsNullOrEmpty(clientId) ) result.Append("&client_id_str=" + EncodeUrl(clientId) );
		string itemId = PropertyGet( "ITEM_ID_STR" );
		if ( !string.IsNullOrEmpty(itemId) ) result.Append("&item_id_str=" + EncodeUrl(itemId) );
		string mediaId = PropertyGet( "MEDIA_ID_STR" );
		if ( !string.IsNullOrEmpty(mediaId) ) result.Append("&media_id_str=" + EncodeUrl(mediaId) );
		string userId = PropertyGet( "USER_IDENTIFIER" );
		if ( !string.IsNullOrEmpty(userId) ) result.Append("&user_identifier=" + EncodeUrl(userId) );
		string optionalId = PropertyGet( "OPTIONAL_ITEM_ID_STR" );
		if ( !string.IsNullOrEmpty(optionalId) ) result.Append("&optional_item_id_str=" + EncodeUrl(optionalId) );
		string currencyCode = PropertyGet( "CURRENCY_CODE" );
		if ( !string.IsNullOrEmpty(currencyCode) ) result.Append("&currency_code=" + EncodeUrl(currencyCode));
		string purchaseItemStr = PropertyGet( "PURCHASE_ITEM_ID_STR" );
		if ( !string.IsNullOrEmpty(purchaseItemStr) ) result.Append("&purchase_item_id_str=" + EncodeUrl(purchaseItemStr) );
		string purchaseItemPrice = PropertyGet( "PURCHASE_ITEM_UNIT_PRICE" );
		if ( !string.IsNullOrEmpty(purchaseItemPrice) ) result.Append("&purchase_item_unit_price=" + EncodeUrl(purchaseItemPrice) );
		string purchaseCount = PropertyGet("PURCHASE_ITEM_COUNT");
		if ( !string.IsNullOrEmpty(purchaseCount) ) result.Append("&purchase_item_count=" + EncodeUrl(purchaseCount) );
		string purchaseTransId = PropertyGet( "PURCHASE_TRANSACT_ID" );
		if ( !string.IsNullOrEmpty(purchaseTransId) ) result.Append("&purchase_transact_id=" + EncodeUrl(purchaseTransId) );
		string accessUri = PropertyGet( "ACCESS_URI" );
		if ( !string.IsNullOrEmpty(accessUri) ) result.Append("&access_uri=" + EncodeUrl(accessUri) );
		string referral = PropertyGet( "REFERRAL" );
		if ( !string.IsNullOrEmpty(referral) ) result.Append("&referral=" + EncodeUrl(referral));
		string otherId = PropertyGet( "OTHER_USER_IDENTIFIER" );
		if ( !string.IsNullOrEmpty(otherId) ) result.Append("&other_user_identifier=" + EncodeUrl(otherId) );
		string diId = PropertyGet( "DI_ID" );
		if ( !string.IsNullOrEmpty(diId) ) result.Append("&di_id=" + EncodeUrl(diId) );
		string appVersion = PropertyGet( "APP_VERSION" );
		if ( !string.IsNullOrEmpty(appVersion) ) result.Append("&app_version=" + EncodeUrl(appVersion) );
		string pkgVersion = PropertyGet( "PKG_VERSION" );
		if ( !string.IsNullOrEmpty(pkgVersion) ) result.Append("&pkg_version=" + EncodeUrl(pkgVersion) );
		string timezone = PropertyGet( "TIMEZONE" );
		if ( !string.IsNullOrEmpty(timezone) ) result.Append("&timezone=" + EncodeUrl(timezone) );
		string deviceStr = PropertyGet("DEVICE_STRING");
		if ( !string.IsNullOrEmpty(deviceStr) ) result.Append("&device=" + EncodeUrl(deviceStr) );
		string osVersion = PropertyGet( "OS_STRING" );
		if ( !string.IsNullOrEmpty(osVersion) ) result.Append("&os_version=" + EncodeUrl(osVersion) );

		return result.ToString();
	} /* GetLogParam */

	private static string EncodeUrl( string strin ) {
		// Percent-escapes reserved characters, so for example a space becomes %20 and & becomes
		// %26, which keeps values from splitting the query.
		return System.Uri.EscapeDataString(strin);
	}

	/// <summary>
	/// In the editor, any thread outside the thread pool counts as main. On devices, only the
	/// thread that ran the constructor counts, and until a constructor runs, mainThreadId is 0.
	/// </summary>
	private static bool OnMainThread(){
		bool result;
		if( runOnEditor ){
			result=(!Thread.CurrentThread.IsThreadPoolThread);
		}else{
			result=(Thread.CurrentThread.ManagedThreadId==mainThreadId);
		}
		DebugLog("OnMainThread:("+mainThreadId+", "+Thread.CurrentThread.ManagedThreadId+"): Bg="+Thread.CurrentThread.IsBackground
			+": TPool="+Thread.CurrentThread.IsThreadPoolThread+": MT="+result );
		return result;
	}

	/// <summary>
	/// Writes each message to both System.Diagnostics.Debug and Unity's console.
	/// </summary>
	private static void DebugLog( string msg ){
		System.Diagnostics.Debug.WriteLine("Dbg: "+msg);
		UnityEngine.Debug.Log(msg);
	}
    }
}
