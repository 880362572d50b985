using System;
using System.Text.Json;

namespace Alrito {
	/* Reads the server's JSON replies */
	public class SwatJsonParser {
		private string text;
		private JsonElement root;

		public SwatJsonParser( string textIn ){
			text=textIn;
			root=JsonElement.Parse( textIn );
		}

		/* The string value of a member of the top-level object, null where there is none */
		public string GetNamedString( string name ){
			JsonElement value;
			if( !root.TryGetProperty( name, out value ) ) return null;
			return value.ToString();
		}

		public override string ToString(){
			return text;
		}
	} /* SwatJsonParser */
}
