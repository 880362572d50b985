using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Alrito {
	/* Hands work to a thread-pool thread, and hands actions back to the main thread, whose frame loop calls Update */
	public class Loom : MonoBehaviour {
		private static List<Action> queued = new List<Action>();

		public static void RunAsync( Action action ){
			ThreadPool.QueueUserWorkItem( ( state ) => action() );
		}

		public static void QueueOnMainThread( Action action ){
			lock( queued ){
				queued.Add( action );
			}
		}

		public void Update(){
			List<Action> actions;
			lock( queued ){
				actions=new List<Action>( queued );
				queued.Clear();
			}
			foreach( Action action in actions ){
				action();
			}
		} /* Update */
	} /* Loom */
}
