// The start: loads the plug-in through Host, then reads commands, one a line, until the input
// ends or "quit". README lists the commands.
using System;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MellaVio.Example
{
    /// <summary>
    /// Runs a console loop over Host: after Host.Start loads the plug-in, each line is split into a
    /// command, a toy's prefab name and an optional third word, and handed to Host to build,
    /// inspect, hover or use toys. Look, hover and use read the copy lists Host keeps per toy, so
    /// they answer only after a place.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Host.Start(Host.CurrencyItems);

            string line;
            // End of input, where ReadLine gives null, and a line that trims to quit both end the
            // loop; Host.Quit runs either way.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Removing empty entries makes runs of spaces act as one, so a line of only spaces
                // gives no words and is skipped.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                string toyName = words.Length > 1 ? words[1] : string.Empty;
                // Only wait's TryParse sets seconds, using the invariant culture so 1.5 reads as
                // one and a half in any locale; a wait with an unparsable number drops to the
                // unknown-command line.
                float seconds;
                if (words[0] == "menu")
                {
                    ShowMenu();
                }
                else if (words[0] == "wait" && float.TryParse(toyName, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                {
                    FrameLoop.Run(seconds);
                    Console.WriteLine("Waited " + seconds.ToString(CultureInfo.InvariantCulture) + " s.");
                }
                else if (words[0] == "place" || words[0] == "visit")
                {
                    // Place starts a fresh copy list and builds from the menu; visit needs a
                    // placed copy and builds another on its ZDO. Null means no such menu toy or,
                    // for visit, none placed.
                    GameObject toy = words[0] == "place" ? Host.Place(toyName) : Host.Visit(toyName);
                    Console.WriteLine(toy != null ? "Built " + toy.name + "." : "No toy to build: " + toyName);
                }
                else if (words[0] == "look" && Host.Copies(toyName).Any())
                {
                    // Copies print in stored order, numbered from 1: the placed toy, then each
                    // later visit.
                    for (int copy = 0; copy < Host.Copies(toyName).Count; copy++)
                    {
                        Look(Host.Copies(toyName)[copy], copy + 1);
                    }
                }
                else if ((words[0] == "hover" || words[0] == "use") && Host.Copies(toyName).Any())
                {
                    // Target uses the latest copy, so after a visit, hover and use act on the
                    // visitor's copy.
                    Interactable target = Host.Target(toyName);
                    if (target == null)
                    {
                        Console.WriteLine(toyName + " has nothing to hover or use.");
                    }
                    else if (words[0] == "hover")
                    {
                        Console.WriteLine(((Hoverable)target).GetHoverText());
                    }
                    else
                    {
                        // A third word hold, as in use toyname hold, passes true as Interact's
                        // second argument; any other third word passes false.
                        bool took = target.Interact(Host.Player, words.Length > 2 && words[2] == "hold", false);
                        Console.WriteLine(took ? "E took." : "E did nothing.");
                    }
                }
                else
                {
                    Console.WriteLine("Unknown command or toy: " + line.Trim());
                }
            }

            Host.Quit();
        }

        private static void ShowMenu()
        {
            foreach (string tab in PieceManager.Instance.Categories)
            {
                // Only enabled hammer pieces of this tab are counted, so the header's number
                // matches the lines printed under it.
                CustomPiece[] pieces = Host.MenuPieces(tab).ToArray();
                Console.WriteLine("Tab " + tab + ", " + pieces.Length + " toys:");
                foreach (CustomPiece piece in pieces)
                {
                    // Requirements Wood 5 and Resin 2 give [Wood][5][Resin][2]; a piece with none
                    // gets an empty cost.
                    string cost = string.Concat(piece.Config.Requirements.Select(requirement => "[" + requirement.Item + "][" + requirement.Amount + "]"));
                    Console.WriteLine("  " + piece.Piece.m_name + " (" + piece.PiecePrefab.name + "): cost " + cost
                        + ", at " + piece.Config.CraftingStation + ", comfort " + piece.Piece.m_comfort
                        + ", " + (piece.Piece.m_icon != null ? "icon" : "no icon"));
                }
            }
        }

        private static void Look(GameObject toy, int copyNumber)
        {
            Console.WriteLine(toy.name + ", copy " + copyNumber + ":");
            // The results include the toy's own components and inactive children; the root's
            // Transform is skipped, so only children print a position and rotation.
            foreach (Component component in toy.transform.GetComponentsInChildren<Component>(true))
            {
                Light light = component as Light;
                if (component is Transform && component.transform != toy.transform)
                {
                    float angle;
                    Vector3 axis;
                    component.transform.localRotation.ToAngleAxis(out angle, out axis);
                    Console.WriteLine("  " + component.name + ": position " + component.transform.localPosition
                        + ", rotation " + angle.ToString("0.0", CultureInfo.InvariantCulture) + " degrees about " + axis);
                }
                else if (light != null)
                {
                    Console.WriteLine("  " + light.name + " light: " + (light.enabled ? "on" : "off") + ", " + light.color
                        + ", intensity " + light.intensity.ToString("0.00", CultureInfo.InvariantCulture));
                }
            }

            // These lines expect ZNetView, WearNTear and Piece on the copy's root object.
            ZNetView networkView = toy.GetComponent<ZNetView>();
            WearNTear wearNTear = toy.GetComponent<WearNTear>();
            Console.WriteLine("  ZDO: " + string.Join(", ", networkView.GetZDO().Ints.Select(pair => pair.Key + " = " + pair.Value)));
            Console.WriteLine("  health " + wearNTear.m_health
                + ", place effects: " + string.Join(", ", toy.GetComponent<Piece>().m_placeEffect.m_effectPrefabs.Select(effect => effect.m_prefab.name))
                + ", destroyed effects: " + string.Join(", ", wearNTear.m_destroyedEffect.m_effectPrefabs.Select(effect => effect.m_prefab.name)));
        }
    }
}
