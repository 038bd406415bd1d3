/*
 * Drives a radial menu shown in a NUI page, taking its tree from menu.json and its title and open
 * key from menu.ini. Setup runs once, a second after construction: it loads the tree, registers
 * the open and close commands and key mapping, and hooks the NUI callbacks. The page reports
 * clicks by item id; Clicked finds the item, then either renders its children as a submenu or runs
 * its action and may close. parentItem and holdTimer are shared between these paths: the first
 * records where Back goes, the second briefly blocks reopening after a closing click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;
using TelleRen;
using CitizenFX.Core.UI;
using CitizenFX.Core.Native;
using System.Dynamic;
using static CitizenFX.Core.Native.API;
using System.Collections;
using Newtonsoft.Json;
using Config.Reader;
using Console = System.Console;

namespace QuabeDex.Client
{
    public class ClientMain : BaseScript
    {
        #region opencode
        private ControlKey keys = new ControlKey();
        /// <summary>
        /// Reads menu.ini when the script object is created, before playerSpawn runs; its settings
        /// section supplies the title and open key.
        /// </summary>
        private iniconfig menuconfig = new iniconfig(GetCurrentResourceName(), "menu.ini");
        private string MenuName = "";
        private string SubName = "";
        bool isStarted = false;

        bool isOpen = false;
        int holdTimer = 0;

        /// <summary>
        /// Top-level node whose items list holds the same objects as menuItems; rendering it with
        /// back set to false shows the main level, and its own id, description and action stay
        /// unset.
        /// </summary>
        MenuItem root = new MenuItem();
        /// <summary>
        /// The node Back renders; null makes Back show the top level.
        /// </summary>
        MenuItem parentItem = null;

        #endregion

        #region json stuff
        private List<MenuItem> menuItems = new List<MenuItem>(); 

        /// <summary>
        /// Deserialized from menu.json. An entry with a non-empty items list acts as a submenu; an
        /// entry without children is a leaf whose action is dispatched by actionType, and close
        /// decides whether the menu hides afterwards.
        /// </summary>
        public class MenuItem
        {
            public string id { get; set; }
            public string icon { get; set; }
            public string description { get; set; }
            public string actionType { get; set; }
            public string action { get; set; }

            public bool close { get; set; }

            public List<MenuItem> items { get; set; }
        }
        #endregion

        #region nui stuff

        /// <summary>
        /// Envelope for messages to the page. items carries a subtree already serialized to JSON,
        /// so the page receives it as a string nested inside the outer JSON; for SetKey, menuname
        /// carries the key name instead of a title.
        /// </summary>
        public class nuiMessage
        {
            public string action { get; set; }
            public string items { get; set; }
            public string menuname { get; set; }
            public string subname { get; set; }
            public bool visible { get; set; }

            public bool back { get; set; }
        }
        #endregion

        #region event handling
        public ClientMain()
        {
            // playerSpawn is started without being awaited, so the constructor returns at once and
            // setup continues after the one-second delay.
            playerSpawn();
        }

        private async Task playerSpawn()
        {
            await Delay(1000);

            if (!isStarted)
            {
                isStarted = true;
                LoadMenu();

                // Commands are prefixed with the resource name, so each resource running this
                // script registers its own pair.
                RegisterCommand(GetCurrentResourceName() + ":OpenMenu", new Action(() =>
                {
                    OpenMenu();


                }), false);

                RegisterCommand(GetCurrentResourceName() + ":CloseMenu", new Action(() =>
                {
                    CloseMenu();

                }), false);


                // add events inside the menu      
                EventHandlers[GetCurrentResourceName() + ":OpenMenuCommand"] += new Action(() =>
                {
                    // Triggering the resource-prefixed OpenMenuCommand event opens the menu the
                    // same way as the command, including the holdTimer check.
                    OpenMenu();
                });

       
               
                

                MenuName = menuconfig.GetStringValue("settings", "menuName", "MENU");

                Tick -= playerSpawn;

                Debug.WriteLine("mapping menu to " + keys.GetKeyName(menuconfig.GetIntValue("settings", "openKey", 288)));
                // The configured openKey (288 when absent) is turned into a key name by
                // keys.GetKeyName and bound on the keyboard to the OpenMenu command, described
                // with the menu title.
                RegisterKeyMapping(GetCurrentResourceName() + ":OpenMenu", "Open " + MenuName, "keyboard", keys.GetKeyName(menuconfig.GetIntValue("settings", "openKey", 288)));
                RegisterNuiCallbackType("MenuClosed");
                // NUI callbacks registered with RegisterNuiCallbackType arrive as "__cfx_nui:"
                // events; each handler calls cb so the page's request gets its reply.
                EventHandlers["__cfx_nui:MenuClosed"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>
                {
                    CloseMenu();
                    cb("ok");
                });

                nuiMessage m = new nuiMessage();
                m.action = "SetKey";
                m.menuname = keys.GetKeyName(menuconfig.GetIntValue("settings", "openKey", 288));
                // Tells the page which key opens the menu, placed in the menuname field.
                SendNuiMessage(JsonConvert.SerializeObject(m));


                RegisterNuiCallbackType("ItemClick");
                EventHandlers["__cfx_nui:ItemClick"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>
                {

                    // A click without itemId is answered with an error object instead of "ok", and
                    // nothing is opened or run.
                    if (!data.TryGetValue("itemId", out var itemId))
                    {
                        cb(new { error = "Item ID not specified!" });
                        Debug.WriteLine("item not specifid");
                        return;
                    }

                    // A non-string itemId becomes an empty id, which Clicked looks up like any
                    // other.
                    string id = itemId as string ?? "";
                    
                    Clicked(id);
                    cb("ok");
                });

                RegisterNuiCallbackType("Back");
                EventHandlers["__cfx_nui:Back"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>
                {
                    BackClick();
                    cb("ok");
                });
                Debug.WriteLine("Radial Menu started in " + GetCurrentResourceName());


            }

            
        }

        #endregion

        #region open close onclick

        private async void CloseMenu()
        {
            nuiMessage m = new nuiMessage();
            m.action = "Visible";
            m.items = "";
            m.menuname = MenuName;
            m.visible = false;
            SendNuiMessage(JsonConvert.SerializeObject(m));
            isOpen = false;
            SetNuiFocus(false, false);


        }
 
        /// <summary>
        /// holdTimer is a game-time deadline in milliseconds set by Clicked. For example, a closing
        /// click at 50000 sets it to 51000, so an open request at 50400 is ignored and one at 51000
        /// or later renders the top level; zero means no wait.
        /// </summary>
        private async void OpenMenu()
        {

            if (holdTimer > 0)
            {
                if (GetGameTimer() < holdTimer)
                    return;
            }

                RenderMenu();
           
        }

        #endregion

        #region render and scanning menu items and clicked
        /// <summary>
        /// Does nothing while the pause menu is active or the screen is fading, so an open request
        /// then is dropped. With no item it shows the top level from root; with an item it shows
        /// that item's children and records its parent for Back.
        /// </summary>
        private void RenderMenu(MenuItem item = null)
        {
            if (!IsPauseMenuActive() && !IsScreenFadingIn() && !IsScreenFadingOut())
            { 
                // Focus is released first and taken again only after a message is sent, so an item
                // without children leaves the page without focus.
                SetNuiFocus(false, false);
                if (item == null)
                {
                    nuiMessage m = new nuiMessage();
                    m.action = "RenderMenu";
                    m.menuname = MenuName;
                    m.items = JsonConvert.SerializeObject(root);
                    m.visible = true;
                    m.back = false;

                    SendNuiMessage(JsonConvert.SerializeObject(m));
                    isOpen = true;
                    SetNuiFocus(true, true);
                    SetCursorLocation(0.5f, 0.5f);
                }
                else
                {
                    if (item.items != null && item.items.Count > 0)
                    {
                        nuiMessage m = new nuiMessage();
                        m.action = "RenderMenu";
                        m.menuname = item.description;
                        m.subname = item.description;
                        m.items = JsonConvert.SerializeObject(item);
                        m.visible = true;
                        // Recomputed on every submenu render, so Back climbs one level at a time:
                        // from a third-level menu it shows the second, then the first, where
                        // parentItem becomes null and the next Back shows root.
                        parentItem = CheckParent(item);
                        m.back = true;
                        

                        SendNuiMessage(JsonConvert.SerializeObject(m));
                        isOpen = true;
                        SetNuiFocus(true, true);
                        SetCursorLocation(0.5f, 0.5f);
                    }
                }
            }

        }

        /// <summary>
        /// Renders whatever parentItem holds; null goes through the top-level branch of RenderMenu.
        /// </summary>
        private void BackClick()
        {          
            RenderMenu(parentItem);
        }
        /// <summary>
        /// Finds the node whose items list holds childItem, checking each top-level entry's
        /// children and then every descendant depth-first; the first match wins. Contains compares
        /// references, as MenuItem does not override equality, so only the objects loaded from
        /// menu.json are found. Top-level entries have no parent here and yield null.
        /// </summary>
        public MenuItem CheckParent(MenuItem childItem)
        {
            foreach (MenuItem i in menuItems)
            {
                if (i.items != null && i.items.Contains(childItem))
                {
                    return i; 
                }

                if (i.items != null)
                {
                    foreach (MenuItem x in i.items)
                    {
                        MenuItem targetItem = CheckParentRecursive(x, childItem);
                        if (targetItem != null)
                        {
                            return targetItem; 
                        }
                    }
                }
            }

            return null; 
        }

        /// <summary>
        /// Depth-first search below targetItem for a node whose direct children include childItem;
        /// null if the subtree has none.
        /// </summary>
        public MenuItem CheckParentRecursive(MenuItem targetItem, MenuItem childItem)
        {
            if (targetItem.items != null && targetItem.items.Contains(childItem))
            {
                return targetItem;
            }

            if (targetItem.items != null)
            {
                foreach (MenuItem i in targetItem.items)
                {
                    MenuItem foundItem = CheckParentRecursive(i, childItem);
                    if (foundItem != null)
                    {
                        return foundItem; 
                    }
                }
            }

            return null; 
        }


        /// <summary>
        /// Searches only the descendants of the given node in pre-order, returning the first whose
        /// id equals SearchId; the node itself is not compared.
        /// </summary>
        private MenuItem ScanItemsRecursively(MenuItem items, string SearchId)
        {
            if (items.items != null && items.items.Count > 0)
            { 
                foreach (MenuItem i in items.items)
                {
                    if (i.id == SearchId)
                        return i;
                    if (i.items != null && i.items.Count > 0)
                    {
                        MenuItem item = ScanItemsRecursively(i, SearchId);
                        if (item != null)
                        {
                            return item;
                        }
                    }
                }
            }

            return null;
        }

        private async void Clicked(string Id)
        {
            // Top-level entries are checked first, so a top-level id shadows a nested item with
            // the same id; only when none matches is each subtree searched in menu order.
            MenuItem mi = menuItems.Find(m => m.id == Id);
            if (mi == null)
            {
                foreach (MenuItem i in menuItems)
                {
                    if (i.items != null && i.items.Count > 0)
                    {
                        mi = ScanItemsRecursively(i, Id);
                        if (mi != null)
                        {
                            break;
                        }
                    }
                }
            }

            if (mi != null)
            {
                // An item with children always opens as a submenu; its action and close flag are
                // not used.
                if (mi.items != null && mi.items.Count > 0)
                {
                    RenderMenu(mi);
                }
                else
                {
                    if (mi.action != null && mi.action != "")
                    {
                        // actionType selects the dispatch: a console command, a local client
                        // event, or a server event, each sent with no arguments. Any other
                        // actionType, or an empty action, runs nothing, though close still
                        // applies.
                        if (mi.actionType == "command")
                        {
                            ExecuteCommand(mi.action);
                        }
                        else if (mi.actionType == "client")
                        {
                           
                            TriggerEvent(mi.action);
                        }
                        else if (mi.actionType == "server")
                        {
                           
                            TriggerServerEvent(mi.action);
                        }
                    }
                    // Without close the page stays open after the action, so several leaves can be
                    // used in a row.
                    if (mi.close)
                    {
                        CloseMenu();

                        //give it a sec after closing menu before opening again
                        holdTimer = GetGameTimer() + 1000;
                    }
                }
            }
            else
            {
               Debug.WriteLine("Could not find " + Id);
            }
        }
        #endregion

        #region Util stuff

        /// <summary>
        /// Loads menu.json as a JSON array of MenuItem and copies the top-level entries into
        /// root.items, so root and menuItems share the same objects, which CheckParent relies on.
        /// Any exception while reading or parsing is logged, menuItems is reset to an empty list,
        /// and root.items is left as it stood at the failure.
        /// </summary>
        private void LoadMenu()
        {

            try
            {


                string output = "";
                var configFile = LoadResourceFile(GetCurrentResourceName(), "menu.json");
                if (configFile != null && configFile != "")
                {
                    using (StringReader reader = new StringReader(configFile))
                    {
                        output = reader.ReadToEnd();

                    }
                }

                List<MenuItem> newList = JsonConvert.DeserializeObject<List<MenuItem>>(output);

                menuItems = newList;

                root.items = new List<MenuItem>();

                foreach(MenuItem m in menuItems)
                {
                    root.items.Add(m);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + ex.StackTrace);
                menuItems = new List<MenuItem>();
            }


        }
        #endregion

    }


}
