/*
 * A WPF dialog that edits a working copy of a plugin chain of up to four slots. The user can add,
 * remove, reorder, test, save, load and inspect slots, and Keep closes the dialog with
 * DialogResult true once the copy validates. Every button action runs through the local tool
 * wrapper, which uses the working flag to allow one action at a time and shows any exception in
 * the status text. Refresh rebuilds the list from Settings.Slots, and each selection change makes
 * ShowControls rebuild the per-slot panel. Inspect and EditNative run an isolated plugin job, read
 * the JSON file it returns, and write the values back into the selected slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvalin;
public sealed class LiveChainWindow : Window
{
    /// <summary>
    /// Holds one entry per slot in Settings.Slots order, so its SelectedIndex is used directly as
    /// the slot index by Selected, Remove and the move buttons.
    /// </summary>
    private readonly ListBox list=new()
    {
        MinHeight=150
    };

    /// <summary>
    /// Cleared and refilled by ShowControls; Inspect appends sliders and automation buttons after
    /// that.
    /// </summary>
    private readonly StackPanel parameters=new();
    private readonly TextBlock status=new()
    {
        Foreground=Brushes.LightCyan,
        TextWrapping=TextWrapping.Wrap
    };

    private readonly MainWindow studio;
    /// <summary>
    /// Set while a tool action is awaiting. While set, other tool clicks and Keep are ignored and
    /// closing is cancelled.
    /// </summary>
    private bool working;
    /// <summary>
    /// Set by the Closed event so that code resuming after an await does not write to the UI of a
    /// closed window.
    /// </summary>
    private bool closed;

    // Mutable live configuration.
    public LivePluginSettings Settings { get; }

    // UI construction...
    public LiveChainWindow(
        MainWindow owner,
        LivePluginSettings settings,
        Window? parent=null)
    {
        studio=owner;
        // All edits go to the instance returned by Copy, which is what the public Settings
        // property exposes to the caller.
        Settings=settings.Copy();
        Resources.MergedDictionaries.Add(owner.Resources);
        // WPF rejects an owner window that has not been shown yet, so Owner is only set once that
        // window is loaded.
        if((parent??owner).IsLoaded)Owner=parent??owner;

        Title="SIGNAL / LIVE VST3 CHAIN";
        Width=1000; Height=720;
        MinWidth=780; WindowStartupLocation=WindowStartupLocation.CenterOwner;

        var root=new DockPanel{Margin=new(24)};

        // Help + list of selected plugins.
        var top=new StackPanel();
        top.Children.Add(SoundDesignControls.Label(
            "VALVALIN / SIGNAL CHAIN",28));
        top.Children.Add(SoundDesignControls.Label(
            "1  Add VALVALIN rack or choose an installed plugin.  "+
            "2  Open its editor to choose a sound.  "+
            "3  Test the chain, then Keep. Up to four effects; compatibility varies.",
            12));
        top.Children.Add(list);
        // Refresh also fires this handler, because clearing and reselecting items changes
        // SelectedIndex.
        list.SelectionChanged+=(_,_)=>ShowControls();

        // Buttons (normal + advanced).
        WrapPanel tools=new(),expertTools=new();
        Button tool(string name,Func<Task> action)
        {
            Button button=new() { Content=name };
            button.Click+=async(_,_)=>
            {
                // A second click arriving during another action's await returns here, so two
                // actions never run at once.
                if(working)return;
                working=true;
                list.IsEnabled=parameters.IsEnabled=false;
                button.IsEnabled=false;
                try
                {
                    await action();
                }
                catch(Exception exception)
                {
                    // Errors are reported here instead of propagating out of the async void
                    // handler. This includes the four-slot limit, Selected with nothing chosen,
                    // and validation failures.
                    status.Text=exception.Message;
                }
                finally
                {
                    working=false;
                    list.IsEnabled=parameters.IsEnabled=true;
                    button.IsEnabled=true;
                }
            };
            // The button's caption decides which panel it goes into, so renaming one of these
            // buttons moves it out of the advanced panel.
            if(name is "Read parameters" or "Save chain preset" or
               "Load chain preset" or "Move up" or "Move down" or
               "Add plugin bundle")
                expertTools.Children.Add(button);
            else tools.Children.Add(button);
            return button;
        }

        void add(string module)
        {
            // Throws rather than adding, so the chain never grows past four slots through this
            // path.
            if(Settings.Slots.Count>=4)
                throw new InvalidOperationException(
                    "Use up to four effects in one chain.");
            Settings.Slots.Add(new LivePluginSlot { Module=module });
            Refresh();
            // Selecting the new slot triggers ShowControls for it.
            list.SelectedIndex=Settings.Slots.Count-1;
        }

        tool("Add plugin file",async()=>
        {
            Microsoft.Win32.OpenFileDialog dialog=new()
            {
                Filter="VST3|*.vst3"
            };
            if(dialog.ShowDialog(this)==true)
                add(dialog.FileName);
            await Task.CompletedTask;
        });
        tool("Add plugin bundle",async()=>
        {
            Microsoft.Win32.OpenFolderDialog dialog=new()
            {
                Title="Choose an installed .vst3 folder"
            };
            if(dialog.ShowDialog(this)==true)
                add(dialog.FolderName);
            await Task.CompletedTask;
        });
        tool("Add VALVALIN rack",async()=>
        {
            add(StandalonePlugins.OriginalRack);
            await Task.CompletedTask;
        });
        tool("Remove",async()=>
        {
            int index=list.SelectedIndex;
            // With no selection the index is -1 and nothing happens. After a removal, Refresh
            // clamps the old selection into the shorter list.
            if(index>=0)
            {
                Settings.Slots.RemoveAt(index);
                Refresh();
            }
            await Task.CompletedTask;
        });
        tool("Move up",async()=>
        {
            int index=list.SelectedIndex;
            if(index>0)
            {
                (Settings.Slots[index-1],Settings.Slots[index])=
                (Settings.Slots[index],Settings.Slots[index-1]);
                Refresh();
                list.SelectedIndex=index-1;
            }
            await Task.CompletedTask;
        });
        tool("Move down",async()=>
        {
            int index=list.SelectedIndex;
            if(index>=0 && index+1<Settings.Slots.Count)
            {
                (Settings.Slots[index+1],Settings.Slots[index])=
                (Settings.Slots[index],Settings.Slots[index+1]);
                Refresh();
                list.SelectedIndex=index+1;
            }
            await Task.CompletedTask;
        });
        tool("Read parameters",Inspect);
        tool("Plugin’s own editor",EditNative);
        tool("Test chain",async()=>
        {
            Settings.Validate();
            status.Text=
                "Testing isolated processing without audio devices…";
            // The background task works on its own copy, so edits made on the UI thread are not
            // read concurrently.
            LivePluginSettings copy=Settings.Copy();
            (int latency,float peak)=await Task.Run(()=>
            {
                using LivePluginChain chain=new(copy,true);
                chain.Prepare();
                // 1024 floats hold 512 interleaved stereo frames of a 440 Hz sine at amplitude
                // 0.1, computed for a 48000 Hz rate.
                float[] block=new float[1024];
                for(int i=0;i<512;i++)
                    block[i*2]=block[i*2+1]=(float)
                        (0.1*Math.Sin(2*Math.PI*440*i/48000.0));
                chain.Process(block,512);
                // Peak is the largest absolute sample in the processed block. Latency is returned
                // in samples.
                return (chain.LatencySamples,block.Max(v=>Math.Abs(v)));
            });
            if(!closed)
                status.Text=$"Chain processed a synthetic block · " +
                    $"reported latency {latency/48.0:0.0} ms · " +
                    $"output peak {peak:0.000}. This is not a hardware test.";
        });
        tool("Save chain preset",async()=>
        {
            Settings.Validate();
            Microsoft.Win32.SaveFileDialog dialog=new()
            {
                Filter="VALVALIN chain|*.sonorachain",
                FileName="My signal chain.sonorachain"
            };
            if(dialog.ShowDialog(this)==true)
                File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(
                    Settings,new JsonSerializerOptions { WriteIndented=true }));
            await Task.CompletedTask;
        });
        tool("Load chain preset",async()=>
        {
            Microsoft.Win32.OpenFileDialog dialog=new()
            {
                Filter="VALVALIN chain|*.sonorachain"
            };
            if(dialog.ShowDialog(this)==true)
            {
                // Files over 96 MiB (100,663,296 bytes) are rejected before they are read into
                // memory.
                if(new FileInfo(dialog.FileName).Length>96*1024*1024)
                    throw new InvalidDataException(
                        "Chain preset too large.");
                // A file containing JSON null deserializes to null and is turned into an exception
                // here.
                LivePluginSettings loaded=JsonSerializer.Deserialize<
                    LivePluginSettings>(File.ReadAllText(dialog.FileName))
                    ?? throw new InvalidDataException();
                loaded.Validate();
                // Only Slots and TailSeconds are taken from the loaded preset; any other setting
                // keeps its current value.
                Settings.Slots=loaded.Slots;
                Settings.TailSeconds=loaded.TailSeconds;
                Refresh();
            }
            await Task.CompletedTask;
        });

        top.Children.Add(tools);
        top.Children.Add(SoundDesignControls.Advanced(expertTools,
            "Advanced · parameter list, order & presets"));
        DockPanel.SetDock(top,Dock.Top);
        root.Children.Add(top);

        // Status + tail + keep + parameters.
        StackPanel bottom=new();
        bottom.Children.Add(status);
        StackPanel expert=new();
        // The slider writes TailSeconds on the working copy directly, with a range of 0 to 10
        // seconds.
        SoundDesignControls.Slider(expert,"Plugin tail retained",0,10,
            Settings.TailSeconds,v=>Settings.TailSeconds=v," s");
        bottom.Children.Add(SoundDesignControls.Advanced(expert,
            "Advanced · effect tails"));
        Button keep=new() { Content="Keep this signal chain" };
        keep.Click+=(_,_)=>
        {
            // If validation fails, DialogResult is not set, so the dialog stays open and the
            // message appears in the status text.
            if(working)return;
            try
            {
                Settings.Validate();
                DialogResult=true;
            }
            catch(Exception exception)
            {
                status.Text=exception.Message;
            }
        };
        bottom.Children.Add(keep);
        DockPanel.SetDock(bottom,Dock.Bottom);
        root.Children.Add(bottom);
        // Added last, so with DockPanel's default last-child fill it takes the space between the
        // top and bottom sections.
        root.Children.Add(new ScrollViewer
        {
            Content=parameters,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto
        });

        StudioChrome.Apply(this,root,owner.CinematicMotionMode);
        Closed+=(_,_)=>closed=true;
        // Closing is vetoed while an action runs, so awaited work cannot finish against a window
        // that is already gone.
        Closing+=(_,e)=>
        {
            if(working)
            {
                e.Cancel=true;
                status.Text=
                    "Wait for the current isolated operation to finish " +
                    "before closing.";
            }
        };
        Refresh();
    }

    /// <summary>
    /// Throws when nothing is selected; the tool wrapper shows the message in the status text.
    /// </summary>
    private LivePluginSlot Selected => list.SelectedIndex>=0
        ? Settings.Slots[list.SelectedIndex]
        : throw new InvalidOperationException(
            "Choose a plugin slot first.");

    private void Refresh()
    {
        // The index is saved first because clearing the items resets the selection to -1. The
        // restore clamps the old index: with three slots and index 2 selected, removing that slot
        // gives Min(Max(0,2),1) = 1. With zero slots the result is Min(0,-1) = -1.
        int selected=list.SelectedIndex;
        list.Items.Clear();
        for(int i=0;i<Settings.Slots.Count;i++)
            list.Items.Add($"{i+1} / "+
                Path.GetFileNameWithoutExtension(
                    Settings.Slots[i].Module));
        list.SelectedIndex=Math.Min(Math.Max(0,selected),
            Settings.Slots.Count-1);
    }

    private void ShowControls()
    {
        parameters.Children.Clear();
        if(list.SelectedIndex<0)return;

        // Current plugin controls.
        LivePluginSlot slot=Selected;
        CheckBox enabled=new()
        {
            Content="Plugin enabled",
            IsChecked=slot.Enabled
        };
        // The handlers capture the slot object itself, so each toggle writes straight into the
        // working settings.
        enabled.Click+=(_,_)=>slot.Enabled=enabled.IsChecked==true;
        parameters.Children.Add(enabled);
        CheckBox side=new()
        {
            Content="Enable auxiliary sidechain bus · plugin must support it",
            IsChecked=slot.Sidechain
        };
        side.Click+=(_,_)=>slot.Sidechain=side.IsChecked==true;
        parameters.Children.Add(SoundDesignControls.Advanced(side,
            "Advanced · sidechain input"));
        TextBlock module=SoundDesignControls.Label(
            Path.GetFileName(slot.Module),11);
        module.ToolTip=slot.Module;
        parameters.Children.Add(module);
    }

    // Show a few plugin controls inside VALVALIN...
    private async Task Inspect()
    {
        LivePluginSlot slot=Selected;
        // The job reads the slot's current state and parameters. The call returns the path of a
        // JSON result file.
        string result=await VstPlugins.RunIsolatedAsync(new PluginJob
        {
            Module=slot.Module,
            StateBase64=slot.StateBase64,
            InspectOnly=true,
            Parameters=slot.Parameters
        },studio.SessionMediaFolder);
        // A JSON null result becomes an empty list rather than an exception.
        List<PluginParameter> found=JsonSerializer.Deserialize<
            List<PluginParameter>>(File.ReadAllText(result))??[];
        if(closed)return;

        // Rebuilding the base controls first keeps repeated inspections from stacking duplicate
        // sliders.
        ShowControls();
        foreach(PluginParameter p in found.Take(256))
        {
            // Values already stored in the slot win; the plugin's reported value only fills in ids
            // the slot lacks.
            if(!slot.Parameters.ContainsKey(p.Id))
                slot.Parameters[p.Id]=p.Value;
            // Captured by the slider and automation lambdas so each control writes to its own
            // parameter id.
            uint id=p.Id;
            SoundDesignControls.Slider(parameters,p.Name,0,1,
                slot.Parameters[id],v=>slot.Parameters[id]=v,"");
            Button automation=new()
            {
                Content="Automate · "+p.Name
            };
            automation.Click+=(_,_)=>
            {
                PluginAutomationWindow editor=new(this,p.Name,
                    slot.Automation.GetValueOrDefault(id)??[]);
                if(editor.ShowDialog()==true)
                {
                    // Confirming with no points removes the parameter's automation entry instead
                    // of storing an empty list.
                    if(editor.Points.Count==0)
                        slot.Automation.Remove(id);
                    else slot.Automation[id]=editor.Points;
                }
            };
            parameters.Children.Add(automation);
        }
        // Reports the full count found, even when more than 256 parameters were returned.
        status.Text=$"{found.Count} parameters · first 256 available as " +
            "generic controls; use the native editor for more.";
    }

    // Let the plugin draw its own editor...
    private async Task EditNative()
    {
        LivePluginSlot slot=Selected;
        string result=await VstPlugins.RunIsolatedAsync(new PluginJob
        {
            Module=slot.Module,
            OpenEditor=true,
            StateBase64=slot.StateBase64,
            Parameters=slot.Parameters
        },studio.SessionMediaFolder);
        PluginEditorReply reply=JsonSerializer.Deserialize<
            PluginEditorReply>(File.ReadAllText(result))
            ?? throw new InvalidDataException();
        // When the reply is not marked Applied, the slot is left unchanged.
        if(reply.Applied)
        {
            // Validation runs before any assignment, so rejected state throws and leaves the slot
            // untouched.
            PluginState.Validate(reply.StateBase64);
            slot.StateBase64=reply.StateBase64;
            // Replaces the whole parameter map. ToDictionary throws if the reply repeats an Id.
            slot.Parameters=reply.Parameters.ToDictionary(
                p=>p.Id,p=>p.Value);
            status.Text="Plugin sound saved to the chain.";
            // Rebuilding the controls drops any sliders from an earlier Inspect, whose values may
            // now be stale.
            ShowControls();
        }
    }
}
