/* The start: plays Unity's part. Makes the Loom component and the Swatlib, makes the calls named on the
   command line as a game script would, then runs frames so that the background sends end. */
using System;
using System.Diagnostics;
using System.Threading;
using Alrito;

// Seven fixed arguments come first, so the calls start at index 7.
if( args.Length < 7 ){
	Console.WriteLine( "usage: SERVICE_ID AD_ID CLIENT_ID MEDIA_ID SALT URL_SCHEME URL_HOST [init | log ID | ltv ID | event ID AMOUNT"
		+ " | referrer ID | retarget URL | banner MARGIN | set KEY VALUE] ..." );
	return 1;
}
Loom loom=new Loom();
Swatlib swat=new Swatlib( args[0], args[1], args[2], args[3], args[4], args[5], args[6] );
Console.WriteLine( "LibraryVersion: " + Swatlib.LibraryVersion() );
Console.WriteLine( "InitShouldExecute: " + swat.InitShouldExecute() );

for( int i=7; i<args.Length; i++ ){
	switch( args[i] ){
		case "init": swat.Init(); break;
		// Each args[++i] consumes the call's own argument, so a call that is missing one throws
		// IndexOutOfRangeException.
		case "log": swat.SendLog( args[++i] ); break;
		case "ltv": swat.SendLtvLog( args[++i] ); break;
		case "event": swat.SendEventLog( args[++i], args[++i] ); break;
		case "referrer": swat.SendAdReferrer( args[++i] ); break;
		case "retarget": swat.SendRetargeting( args[++i] ); break;
		case "banner":
			Swatlib.bannerShow( ( url, margin ) => Console.WriteLine( "Banner: " + url + " margin " + margin ), Int32.Parse( args[++i] ) );
			break;
		case "set": Swatlib.PropertySet( args[++i], args[++i] ); break;
		default: Console.WriteLine( "Unknown call: " + args[i] ); return 1;
	}
}

/* The frame loop */
Stopwatch watch=Stopwatch.StartNew();
// This gives a fixed three seconds of frames, about 150 updates with the 20 ms sleep. It runs
// whether or not any sends are pending.
while( watch.ElapsedMilliseconds < 3000 ){
	loom.Update();
	Thread.Sleep( 20 );
}
Console.WriteLine( "InitShouldExecute: " + swat.InitShouldExecute() );
return 0;
