/*
 * Shows a floating mascot whose sprite frames come from an animated GIF or from a strip of poses.
 * Two dispatcher timers run it: `_animation` steps GIF frames and bobs the window around
 * `_anchorTop`, and `_motionTimer` picks a new breathing, sway and hover profile every 7–15
 * seconds. `SetCharacter` loads the frames, reapplies `SetScale` and restarts the motion.
 * Visibility changes and dragging stop and restart both timers, and `Update` recolours the status
 * bubble from the drive snapshot.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DiskForgeUltimate.Models;
namespace DiskForgeUltimate;
public sealed class DiskPetWindow : Window
{
    private readonly Image _sprite=new(); private readonly TextBlock _status=new(),_detail=new(); private readonly Border _bubble=new();
    private readonly DispatcherTimer _animation=new();
    private readonly DispatcherTimer _motionTimer=new();
    private readonly List<BitmapSource> _frames=[];
    private readonly ScaleTransform _breath=new(1,1);
    private readonly RotateTransform _sway=new(0);
    private readonly TranslateTransform _hover=new();
    /// <summary>
    /// `_anchorTop` is the resting `Top` that `Animate` bobs around, and `_phase` keeps growing to
    /// drive that sine.
    /// </summary>
    private int _frame; private double _phase,_anchorTop; private bool _dragging;
    private double _scale;
    private double _baseWindowWidth=190;
    private double _baseWindowHeight=190;
    private double _baseSpriteSize=122;
    private int _lastMotion=-1;
    private int _lastPose=-1;
    /// <summary>
    /// True when `_frames` are GIF frames played in order, false when they are separate poses
    /// picked at random.
    /// </summary>
    private bool _frameAnimated;
    public string Character { get; private set; }="PixelRobot";
    /// <summary>
    /// A GIF counts as one pose because its frames form a single animation.
    /// </summary>
    public int PoseCount => _frameAnimated ? 1 : _frames.Count;

    public DiskPetWindow()
    {
        // Borderless, transparent and topmost, and like the OSD it does not take focus when shown.
        WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;Topmost=true;ShowInTaskbar=false;ShowActivated=false;ResizeMode=ResizeMode.NoResize;
        _status.FontSize=12;_status.FontWeight=FontWeights.Bold;_detail.FontSize=10;_detail.Foreground=Brushes.White;
        // `Update` recolours this shadow, so the bubble always carries a DropShadowEffect.
        _bubble.Background=new SolidColorBrush(Color.FromArgb(230,8,14,24));_bubble.BorderThickness=new Thickness(1);_bubble.CornerRadius=new CornerRadius(12);_bubble.Padding=new Thickness(10,5,10,5);_bubble.HorizontalAlignment=HorizontalAlignment.Center;
        _bubble.Effect=new DropShadowEffect{BlurRadius=14,Opacity=.35,ShadowDepth=0};_bubble.Child=new StackPanel{Children={_status,_detail}};
        // The transforms pivot on the sprite's foot, so breathing and sway keep it standing.
        _sprite.Stretch=Stretch.Uniform;_sprite.RenderTransformOrigin=new Point(.5,1);_sprite.RenderTransform=new TransformGroup{Children={_breath,_sway,_hover}};
        Content=new StackPanel{VerticalAlignment=VerticalAlignment.Bottom,Children={_bubble,_sprite}};
        _animation.Interval=TimeSpan.FromMilliseconds(100);
        _animation.Tick+=OnAnimationTick;_motionTimer.Tick+=OnMotionTick;
        MouseLeftButtonDown+=OnPetMouseLeftButtonDown;MouseRightButtonUp+=OnPetMouseRightButtonUp;Loaded+=OnLoaded;IsVisibleChanged+=OnIsVisibleChanged;
        _scale=1;SetCharacter(Character);
    }

    public void SetCharacter(string character)
    {
        character=string.IsNullOrWhiteSpace(character)?"PixelRobot":character;
        // Stops frame stepping and resets frame and pose state so the new set starts at frame 0.
        _animation.Stop();
        _frames.Clear();
        _frame=0;
        _lastPose=-1;
        _frameAnimated=false;
        try
        {
            if(character.Equals("PixelRobot",StringComparison.OrdinalIgnoreCase))
            {
                var info=Application.GetResourceStream(new Uri("pack://application:,,,/Assets/PixelRobot/robot-idle.gif"));
                if(info is null)throw new InvalidOperationException("Pixel Robot resource is unavailable.");
                var decoder=new GifBitmapDecoder(info.Stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
                // Frames are frozen so they can be shared and shown without further change.
                foreach(var frame in decoder.Frames){frame.Freeze();_frames.Add(frame);}
                _baseWindowWidth=190;
                _baseWindowHeight=172;
                _baseSpriteSize=104;
                Character="PixelRobot";
                _frameAnimated=true;
            }
            else
            {
                // Unknown names throw here, and the catch below then falls back to PixelRobot.
                var asset=character.ToLowerInvariant() switch {
                    "nova"=>"nova",
                    "skye"=>"skye",
                "atlas"=>"atlas",
                "teddy"=>"teddy",
                "cyberfox"=>"cyberfox",
                "byte beaver"=>"byte-beaver",
                _=>throw new ArgumentOutOfRangeException(nameof(character))
            };
                // Byte Beaver is a single image, and every other pet loads a "-poses" strip.
                var source=new BitmapImage(); source.BeginInit(); source.CacheOption=BitmapCacheOption.OnLoad; source.UriSource=new Uri($"pack://application:,,,/Assets/ResourcePets/{asset}{(asset=="byte-beaver"?"":"-poses")}.png",UriKind.Absolute); source.EndInit(); source.Freeze();
                // A strip holds four equal poses side by side, so an 800 px wide strip gives four
                // 200 px crops.
                int w=asset=="byte-beaver"?source.PixelWidth:source.PixelWidth/4;
                for(int i=0;i<(asset=="byte-beaver"?1:4);i++)
                {
                    var crop=new CroppedBitmap(source,new Int32Rect(i*w,0,w,source.PixelHeight));crop.Freeze();_frames.Add(crop);
                }
                // These three pets use a larger window and sprite.
                bool oversized=asset is "nova" or "skye" or "atlas";
                _baseWindowWidth=oversized?212:190;
                _baseWindowHeight=oversized?246:190;
                _baseSpriteSize=oversized?168:122;
                Character=character;
                // Pose 0 is shown, so a surprise pose change will avoid repeating it.
                _lastPose=0;
            }
            if(_frames.Count>0)_sprite.Source=_frames[0];
        }
        catch
        {
            // Any failure for another pet retries with PixelRobot. A PixelRobot failure is
            // swallowed, and whatever frames loaded are kept.
            if(!character.Equals("PixelRobot",StringComparison.OrdinalIgnoreCase)){SetCharacter("PixelRobot");return;}
        }
        // Reapplies the saved scale so the new base sizes take effect.
        SetScale(_scale);
        ApplyMotionProfile();
        // Frame stepping resumes only while shown, as in `OnIsVisibleChanged`.
        if(IsVisible)_animation.Start();
    }

    private void ScheduleNextMotion()
    {
        // `NextDouble` is in [0,1), so the interval falls between 7 and 15 seconds.
        _motionTimer.Interval=TimeSpan.FromSeconds(Random.Shared.NextDouble()*8+7);
    }

    private void ApplyMotionProfile(bool surprise=false)
    {
        bool pixel=Character.Equals("PixelRobot",StringComparison.OrdinalIgnoreCase);
        bool teddy=Character.Equals("Teddy",StringComparison.OrdinalIgnoreCase);
        bool cyber=Character.Equals("CyberFox",StringComparison.OrdinalIgnoreCase);
        // Motion 0 is the calm default. A value equal to the last one is shifted by 1–4 modulo 5,
        // so two calls in a row never get the same motion. For example, last 2, roll 2, extra 3
        // gives (2+1+3)%5 = 1.
        int motion=surprise?Random.Shared.Next(5):0;
        if(motion==_lastMotion)motion=(motion+1+Random.Shared.Next(4))%5;
        _lastMotion=motion;
        // Only pose strips with more than one pose swap images here. GIF frames belong to
        // `Animate`.
        if(surprise && !_frameAnimated && _frames.Count>1)
        {
            int pose=Random.Shared.Next(_frames.Count);
            if(pose==_lastPose)pose=(pose+1+Random.Shared.Next(_frames.Count-1))%_frames.Count;
            _lastPose=pose;
            _sprite.Source=_frames[pose];
        }
        // Base timing and amplitude per character, which the switch below adjusts for motions 1–4.
        double duration=pixel?1.8:teddy?1.15:cyber?1.55:2.15;
        double scaleX=pixel?1.012:teddy?1.035:1.022;
        double angle=pixel?.45:cyber?1.2:teddy?.7:.9;
        double rise=teddy?-3.2:cyber?-2.2:-1.6;
        double drift=0;
        switch(motion)
        {
            case 1:duration=teddy?.55:.78;scaleX+=.012;rise=teddy?-7:-4.5;angle*=.45;break;
            case 2:duration*=.82;angle=cyber?3.2:pixel?2.1:2.6;rise=-.8;drift=cyber?3.5:2.2;break;
            case 3:duration=.62;scaleX+=pixel?.018:.028;rise=-2.4;angle=.25;break;
            case 4:duration*=1.2;drift=teddy?4:6;rise=-2;angle*=1.35;break;
        }
        var ts=TimeSpan.FromSeconds(duration);
        // `BeginAnimation` replaces the running animation on each property. Each one auto-reverses
        // forever.
        _breath.BeginAnimation(ScaleTransform.ScaleXProperty,new DoubleAnimation(1,scaleX,ts){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase()});
        _breath.BeginAnimation(ScaleTransform.ScaleYProperty,new DoubleAnimation(1,scaleX+.008,ts){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase()});
        // Sway, rise and drift use 1.35×, 0.8× and 1.1× the breath duration, so the motions drift
        // in and out of phase.
        _sway.BeginAnimation(RotateTransform.AngleProperty,new DoubleAnimation(-angle,angle,TimeSpan.FromSeconds(duration*1.35)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase()});
        _hover.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(0,rise,TimeSpan.FromSeconds(duration*.8)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase()});
        _hover.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(-drift,drift,TimeSpan.FromSeconds(duration*1.1)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase()});
    }

    /// <summary>
    /// Skipped while dragging so `Top` isn't overwritten. Each tick adds 0.28 to the phase, so the
    /// ±5 px bob repeats about every 22 ticks.
    /// </summary>
    private void Animate(){if(_dragging)return; if(_frameAnimated&&_frames.Count>0){_frame=(_frame+1)%_frames.Count;_sprite.Source=_frames[_frame];} _phase+=.28;Top=_anchorTop+Math.Sin(_phase)*5;}
    public void Update(DriveSnapshot? drive,PhysicalDiskSnapshot? physical)
    {
        // A null drive counts as 0% used and shows the lowest tier.
        double used=drive?.UsedPercent ?? 0;
        // Tiers are checked from the top: 90% fails the 95 test and matches 85, so it gets the
        // second tier.
        string color=used>=95?"#FF557A":used>=85?"#FFB454":used>=65?"#8B5CF6":"#2DE2E6";
        string label=used>=95?"SPACE ALERT!":used>=85?"GETTING FULL":used>=65?"STORAGE BUSY":"DRIVE CHILL";
        // The bubble's `Effect` must already be a `DropShadowEffect`, or this cast throws.
        var brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); _bubble.BorderBrush=brush;((DropShadowEffect)_bubble.Effect).Color=brush.Color;_status.Foreground=brush;
        _status.Text=label; _detail.Text=drive is null?"DISK --  FREE --":$"{drive.Root} {used:F0}%  FREE {DiskText.Bytes(drive.FreeBytes)}";
        ToolTip=drive is null?"DiskForge resource pet\nRight-click to hide":$"{drive.DisplayName}\n{drive.Capacity}\nHealth: {physical?.HealthStatus ?? "Unavailable"} • Temp: {physical?.Temperature ?? "N/A"}\nRight-click to hide";
    }
    public void SetPosition(string position)
    {
        // Only the substrings "Left" and "Top" are checked, so any other text places the pet at
        // the bottom right. It uses the current `Width` and `Height`, so scale first. The anchor
        // is reset so the bob centres on the new spot.
        var wa=SystemParameters.WorkArea; Left=position.Contains("Left",StringComparison.OrdinalIgnoreCase)?wa.Left+24:wa.Right-Width-24; Top=position.Contains("Top",StringComparison.OrdinalIgnoreCase)?wa.Top+80:wa.Bottom-Height-28;_anchorTop=Top;
    }

    public void SetScale(double scale)
    {
        // The scale is stored so `SetCharacter` can reapply it after the base sizes change.
        _scale=scale;
        // For example, scale 1.5 on a normal pose pet gives a 285×285 window and a 183 px sprite.
        Width=_baseWindowWidth*scale;
        Height=_baseWindowHeight*scale;
        _sprite.Width=_baseSpriteSize*scale;
        _sprite.Height=_baseSpriteSize*scale;
    }
    /// <summary>
    /// `DragMove` returns only when the button is released. Frame stepping pauses meanwhile, and
    /// the drop point becomes the new anchor.
    /// </summary>
    private void OnPetMouseLeftButtonDown(object sender,MouseButtonEventArgs e){_dragging=true;_animation.Stop();DragMove();_anchorTop=Top;_dragging=false;_animation.Start();e.Handled=true;}
    /// <summary>
    /// Hiding fires `OnIsVisibleChanged`, which stops both timers.
    /// </summary>
    private void OnPetMouseRightButtonUp(object sender,MouseButtonEventArgs e){Hide();}

    private void OnAnimationTick(object sender,EventArgs e)
    {
        Animate();
    }

    private void OnMotionTick(object sender,EventArgs e)
    {
        // A surprise profile is applied first, then a fresh random interval is set for the next
        // one.
        ApplyMotionProfile(true);
        ScheduleNextMotion();
    }

    private void OnLoaded(object sender,RoutedEventArgs e)
    {
        // The starting position becomes the bob anchor.
        _anchorTop=Top;
        _animation.Start();
        ScheduleNextMotion();
        _motionTimer.Start();
    }

    private void OnIsVisibleChanged(object sender,DependencyPropertyChangedEventArgs e)
    {
        if(IsVisible)
        {
            // The anchor is re-read because `Top` may have changed while hidden.
            _anchorTop=Top;
            _animation.Start();
            ScheduleNextMotion();
            _motionTimer.Start();
        }
        else
        {
            // Both timers stop while hidden, so the window isn't moved in the background.
            _animation.Stop();
            _motionTimer.Stop();
        }
    }
}
