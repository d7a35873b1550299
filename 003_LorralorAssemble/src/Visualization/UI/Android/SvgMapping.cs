/*
 * Maps a graphic content type to the drawable resource shown in the foreground of a cell. A single
 * switch returns the drawable of the same name for most types. Some types share a drawable, Empty
 * gives the literal 1, and any type without a case gives -1.
 */
using static Lorralor.Assemble.View.Visualization.Grafics.GraficsContentTypes;

using Lorralor.Assemble.View.Visualization.Grafics;

namespace Lorralor.Assemble.Visualization.UI.Android
{
	public static class SvgMapping
	{
		// Gets the foreground drawable which shall be displayed inside the cell.
		public static int GetSvgFromType(VisualizationFragment fragment, GraficsContentTypes type)
		{
			// A new content type needs its own case here; without one it reaches the default and
			// gets -1.
			switch (type)
			{
				case MesswertKlassisch_Stufe2:
					return Resource.Drawable.MesswertKlassisch_Stufe2;
				case Dialog:
					return Resource.Drawable.Dialog;
				case PanelToggle:
					return Resource.Drawable.PanelToggle;
				case Panel_Auswahlmenue_Stufe2_neu:
					return Resource.Drawable.Panel_Auswahlmenue_Stufe2_neu;
				case Group_Invisible:
					return Resource.Drawable.Group_Invisible;
				case Panel_Alarmliste:
					return Resource.Drawable.Panel_Alarmliste;
				case Liste:
					return Resource.Drawable.Liste;
				case PDF:
					return Resource.Drawable.PDF;
				case Panel_Navigation:
					return Resource.Drawable.Panel_Navigation;
				case Panel_HK_Stufe2_neu:
					return Resource.Drawable.Panel_HK_Stufe2_neu;
				case Schalter28mm_neu:
					return Resource.Drawable.Schalter28mm_neu;
				case Panel_Hilfe:
					return Resource.Drawable.Panel_Hilfe;
				case Grenzwertanzeige_Stufe2_neu:
					return Resource.Drawable.Grenzwertanzeige_Stufe2_neu;
				case Balkenanzeige_Stufe2_neu:
					return Resource.Drawable.Balkenanzeige_Stufe2_neu;
				case SelectView:
					return Resource.Drawable.SelectView;
				case Solldateieditor:
					return Resource.Drawable.Solldateieditor;
				case Kurve_3:
					return Resource.Drawable.Kurve_3;
				case Panel_LI_Stufe2_neu:
					return Resource.Drawable.Panel_LI_Stufe2_neu;
				case MesswertKlassisch_Stufe2_StatusFehler:
					return Resource.Drawable.MesswertKlassisch_Stufe2_StatusFehler;
				case Panel_Auswahlmenue_Stufe2_PlusMinus:
					return Resource.Drawable.Panel_Auswahlmenue_Stufe2_PlusMinus;
				// Both display-wall variants have no drawable of their own and fall through to the
				// Videostream drawable.
				case Panel_AnzeigewandLadewachAntriebe:
				case Panel_Anzeigewand_Abgleich:
				case Videostream:
					return Resource.Drawable.Videostream;
				case Image:
					return Resource.Drawable.Image;
				case Sollwert:
					return Resource.Drawable.Sollwert;
				case Panel_Handregister:
					return Resource.Drawable.Panel_Handregister;
				case Message:
					return Resource.Drawable.Message;
				case Balkenanzeige_Stufe2:
					return Resource.Drawable.Balkenanzeige_Stufe2;
				case Scaler:
					return Resource.Drawable.Scaler;
				case Panel_Farbstatus:
					return Resource.Drawable.Panel_Farbstatus;
				case Panel_Diagnose:
					return Resource.Drawable.Panel_Diagnose;
				case Panel_Bohrliste:
					return Resource.Drawable.Panel_Bohrliste;
				case Panel_Anzeigewand:
					return Resource.Drawable.Panel_Anzeigewand;
				case Panel_Ventilliste:
					return Resource.Drawable.Panel_Ventilliste;
				case Panel_Motorliste:
					return Resource.Drawable.Panel_Motorliste;
				case Panel_Trend:
					return Resource.Drawable.Panel_Trend;
				case Panel_Zaehler:
					return Resource.Drawable.Panel_Zaehler;
				// Returns the plain value 1 rather than a drawable ID, which keeps it distinct
				// from the -1 of unmapped types.
				case Empty:
					return 1;
				// The newer drill list reuses the Panel_Bohrliste drawable.
				case Panel_Bohrliste_Neu:
					return Resource.Drawable.Panel_Bohrliste;
				case Panel_Meldungen:
					return Resource.Drawable.Panel_Meldungen;

				// Reached by any type not listed above; -1 is not a valid resource ID.
				default:
					return -1;
			}
		}
	} 
}
