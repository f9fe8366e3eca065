/*
 * Holds a fixed row of status buttons that is built once, in the constructor, with `maximum`
 * entries (clamped to at least zero); only the first `Count` of them are drawn. Each child gets
 * key `type` plus its 1-based position and id `id + i`, so a caller must reserve `maximum`
 * consecutive ids. `Link` copies the console and exception handlers onto every child and routes
 * each child's press, tagged with its index, through `handlePress` to `onButtonPressed`.
 * Properties and UI setup go to every child, while actions and events go to them only when
 * `hasAction` was set.
 */
using System;
using System.Collections.Generic;
using System.Text;
#region SOLNOTEC
using SOLNOTEC;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
#endregion
namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// a control with up to <see cref="cMaximum"/> of <see cref="CPLLCSDKExtensionUIStatusButton"/>.
    /// </summary>
    public class CPLLCSDKExtensionUIListStatusButton
    : CPLLCSDKExtensionUIBase
    {
        /// <summary />
        public const int cMaximum = 25;

        /// <summary>
        /// initialize the instance.
        /// </summary>
        public CPLLCSDKExtensionUIListStatusButton(ICPLLCOwner owner, string type, int id, int maximum = cMaximum, bool hasAction = false, bool hasStatusIcon = false)
        : base()
        {
            this.establishConfiguration(owner);
            this.establishConfiguration(owner?.Settings);
            this.establishConfiguration(type);
            this.establishConfiguration(id);
            // Clamps a negative `maximum` to zero, so for example -3 builds no buttons and
            // `Maximum` becomes 0.
            this.setMaximum(Math.Max(0, maximum));
            // One flag, `hasAction`, drives both the sequence and the event settings; these later
            // decide whether `establishActions` and `establishEvents` reach the children at all.
            this.setHasSequence(hasAction);
            this.setHasEvent(hasAction);

            //------------------------------
            Prefix = "S";

            //------------------------------
            this.Maximum = this.getMaximum();

            //------------------------------
            for (var i = 0; i < this.getMaximum(); i++)
            {
                // The loop position is stored as the button's index, and `Link` reads it back
                // through `Value.index` to tell `handlePress` which entry was pressed.
                var button = new CPLLCSDKUIXButton()
                {
                    index = i,
                    hasAction = hasAction,
                    hasNavigation = false,
                    hasStatusIcon = hasStatusIcon,
                };
                //------------------------------
                var statusButton = new CPLLCSDKExtensionUIStatusButton(owner, type + (i + 1), id + i, button);
                // The child built just above has key `type` plus its 1-based number and id `id +
                // i`; with type "Zone" and id 100, the third child is "Zone3" with id 102.
                statusButton.hasSequence = hasAction;
                statusButton.hasEvent = hasAction;
                statusButton.keepStatus = true;
                // `Buttons` always holds all `Maximum` entries, even those past `Count`, so
                // `setItem` and `initializeUI` can reach entries that are not drawn.
                this.Buttons.Add(statusButton);
            }
        }

        /// <summary>
        /// a maximum of <see cref="CPLLCSDKExtensionUIStatusButton"/>.
        /// </summary>
        public List<CPLLCSDKExtensionUIStatusButton> Buttons { get; private set; } = new();
        /// <summary>
        /// a total in use.
        /// </summary>
        public int Count { get; private set; }
        /// <summary>
        /// a maximum allows.
        /// </summary>
        public int Maximum { get; private set; }

        #region abstract
        /// <summary />
        public override void Dispose()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.Dispose");
            foreach (var button in this.Buttons)
            {
                button.Dispose();
            }
        }
        /// <summary />
        public override void Link(bool isTesting = false)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.Link {isTesting}");
            // The base link runs before the children are wired.
            base.Link(isTesting);
            foreach (var button in this.Buttons)
            {
                //------------------------------
                var index = button.Value.index;
                button.onConsole = this.onConsole;
                button.onException = this.onException;
                // The index is read into a local once, when `Link` runs, so each lambda reports
                // the index its button had at that moment.
                button.onButtonPressed = () => this.handlePress(index);
            }
        }
        /// <summary />
        public override void establishProperties()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.establishProperties {this.getMaximum()}");
            foreach (var button in this.Buttons)
            {
                button.establishProperties();
            }
        }
        /// <summary />
        public override void establishActions()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.establishActions {this.getHasSequence()}");
            // With no sequence flag, none of the children get actions.
            if (!this.getHasSequence())
            {
                return;
            }
            foreach (var button in this.Buttons)
            {
                button.establishActions();
            }
        }
        /// <summary />
        public Action<int>? onButtonPressed;
        /// <summary />
        protected virtual void handlePress(int index)
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.handlePress {index}");

            //------------------------------
            this.onButtonPressed?.Invoke(index);
        }
        /// <summary />
        public override void establishEvents()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.establishEvents {this.getHasEvent()}");
            // With no event flag, none of the children register events.
            if (!this.getHasEvent())
            {
                return;
            }
            foreach (var button in this.Buttons)
            {
                button.establishEvents();
            }
        }
        /// <summary />
        public override string createUI(int indent = 12)
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.createUI {indent} {this.Count}");

            //------------------------------
            if (this.Count < 2) // can't create a group with only 1 button
            {
                // A single entry is rendered at the caller's indent with no group wrapper; a
                // `Count` of 0 renders an empty string.
                if (this.Count == 1)
                {
                    return this.Buttons[0].createUI(indent);
                }
                //------------------------------
                return string.Empty;
            }
            else // create a group with all buttons
            {
                StringBuilder? builder = new();
                for (var i = 0; i < this.Count; i++)
                {
                    // Children are indented three more than the group markers; with indent 12 and
                    // `Count` 3, buttons 0 to 2 render at 15.
                    builder.Append(this.Buttons[i].createUI(indent + 3));
                }
                //------------------------------
                return CPLLCSDKUIX.uiControlGroupBegin(indent) + builder.ToString() + CPLLCSDKUIX.uiControlGroupEnd(indent);
            }
        }
        #endregion
        #region var
        /// <summary />
        public void setCount(int count)
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.setCount {count} {this.Maximum}");

            //------------------------------
            this.Count = Math.Max(0, Math.Min(count, this.Maximum));
        }
        /// <summary>
        /// set button index to update the user interface.
        /// </summary>
        public void setItem(int index, string label, string status, string button, string icon = "")
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.setItem {index}, {label}, {status} | {button}");

            //------------------------------
            if (index < 0 || index >= this.Maximum)
            {
                // Indexes are checked against `Maximum`, not `Count`, so an entry past the current
                // count can be filled before a later `setCount` shows it.
                return;
            }

            //------------------------------
            this.Buttons[index].setStatus(label, status, icon, button);
        }
        #endregion
        #region UI
        /// <summary />
        public override void initializeUI()
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.initializeUI");

            //------------------------------
            foreach (var button in this.Buttons)
            {
                // Every built button is initialized, including those beyond `Count`.
                button.initializeUI();
            }
        }
        #endregion
    }
}
