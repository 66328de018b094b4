/*
 * Wraps a brush whose colours cycle under a storyboard started on the control. It is either a
 * solid brush built from one XML node's from, to, duration and autoreverse attributes, or a
 * gradient brush whose stops follow the colour settings of child AnimatedBrush objects. Each
 * storyboard begins controllable and is paused at once, so nothing moves until Run resumes it.
 * Update rebuilds a solid brush's animation from a changed node, and UpdateFromChild lets a
 * gradient follow a changed or started child.
 */
using System.Windows.Media;
using System.Xml;
using System.Windows.Media.Animation;
using System;
using System.Windows;

namespace IconCtrl
{
    public class AnimatedBrush
    {    
        private string _name;
        /// <summary>
        /// 0 for the solid brush, 1 for a linear gradient and 2 for any other gradient; Brush picks
        /// the field by it.
        /// </summary>
        private int _type;
        private IconCtrl _ctrl;
        private Storyboard _storyboard;
        private SolidColorBrush _solidbrush;
        private GradientBrush _gradientbrush;
        /// <summary>
        /// Kept as strings so a gradient built with this child can read them for its stop
        /// animation.
        /// </summary>
        private string _color1;
        private string _color2;
        private string _duration;       
        /// <summary>
        /// Entry i drives gradient stop i, and a null entry leaves that stop unanimated;
        /// _animations holds the animation built for the same index.
        /// </summary>
        private AnimatedBrush[] _animbrushes;
        private ColorAnimation[] _animations;

        private Boolean _animated;

        /// <summary>
        /// Every attribute must be present. Colours are ColorConverter strings such as #FF0000 or
        /// Red, and duration is in milliseconds, so 500 makes one pass last half a second.
        /// </summary>
        public AnimatedBrush(XmlNode node, IconCtrl ctrl)
        {
            _ctrl = ctrl;
            _name = node.Name;
            _type = 0;
            _solidbrush = new SolidColorBrush();
            _color1 = node.Attributes["from"].Value;
            _color2 = node.Attributes["to"].Value;
            _duration = node.Attributes["duration"].Value;
            // RegisterName rejects an existing name, so an earlier registration of the same id is
            // dropped and the name now points to this brush.
            string id = _name + "animatedbrush";
            if (ctrl.FindName(id) != null)
                ctrl.UnregisterName(id);
            ctrl.RegisterName(id, _solidbrush);
            ColorAnimation animation = new ColorAnimation();
            animation.From = (Color)ColorConverter.ConvertFromString(_color1);
            animation.To = (Color)ColorConverter.ConvertFromString(_color2);
            animation.Duration = new Duration(TimeSpan.FromMilliseconds(Int32.Parse(_duration)));
            animation.AutoReverse = Boolean.Parse(node.Attributes["autoreverse"].Value);
            animation.RepeatBehavior = RepeatBehavior.Forever;
            Storyboard.SetTargetName(animation, id);
            Storyboard.SetTargetProperty(animation, new PropertyPath(SolidColorBrush.ColorProperty));
            _storyboard = new Storyboard();
            _storyboard.Children.Add(animation);
            // Begin with true makes the storyboard controllable, which the later Pause and Resume
            // calls on ctrl need.
            _storyboard.Begin(ctrl, true);
            _storyboard.Pause(ctrl);
            _animated = false;
        }

        /// <summary>
        /// The gradient must have a stop for every index of animbrushes. Stops are animated with
        /// autoreverse always on, whatever the child's node said; stop 2 of a brush named fill gets
        /// the target name fillstop2.
        /// </summary>
        public AnimatedBrush(string name, GradientBrush brush, AnimatedBrush[] animbrushes, IconCtrl ctrl)
        {
            _ctrl = ctrl;
            _name = name;
            if (brush is LinearGradientBrush)
                _type = 1;
            else
                _type = 2;
            _gradientbrush = brush;
            _animbrushes = animbrushes;
            _animations = new ColorAnimation[animbrushes.Length];
            _storyboard = new Storyboard();
            for (int i = 0; i < animbrushes.Length; i++)
            {
                if (animbrushes[i] != null)
                {
                    string id = _name +"stop" + i.ToString();
                    if (ctrl.FindName(id) != null)
                        ctrl.UnregisterName(id);
                    GradientStop gstop = brush.GradientStops[i];
                    ctrl.RegisterName(id, gstop);
                    ColorAnimation animation = new ColorAnimation();
                    animation.From = (Color)ColorConverter.ConvertFromString(animbrushes[i]._color1);
                    animation.To = (Color)ColorConverter.ConvertFromString(animbrushes[i]._color2);
                    animation.Duration = new Duration(TimeSpan.FromMilliseconds(Int32.Parse(animbrushes[i]._duration)));
                    animation.AutoReverse = true;
                    animation.RepeatBehavior = RepeatBehavior.Forever;
                    Storyboard.SetTargetName(animation, id);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(GradientStop.ColorProperty));
                    _storyboard.Children.Add(animation);
                    _animations[i] = animation;
                }
            }
            _storyboard.Begin(ctrl, true);
            _storyboard.Pause(ctrl);
            _animated = false;
        }

        public string Name
        {
            get { return _name; }
        }

        public Brush Brush
        {
            get 
            {
                if (_type == 0)
                    return _solidbrush;
                else
                    return _gradientbrush; 
            }
        }

        /// <summary>
        /// Remembers the state so Update and UpdateFromChild can restore it after a rebuild.
        /// </summary>
        public void Run(Boolean run)
        {
            _animated = run;
            if (_animated)
                _storyboard.Resume(_ctrl);
            else
                _storyboard.Pause(_ctrl);
        }

        /// <summary>
        /// Rebuilds the solid animation from the changed node. Begin restarts it from the new From
        /// colour, and it is paused again unless it was running.
        /// </summary>
        public void Update(XmlNode node)
        {
            _color1 = node.Attributes["from"].Value;
            _color2 = node.Attributes["to"].Value;
            _duration = node.Attributes["duration"].Value;
            if (_animated)
                _storyboard.Pause(_ctrl);
            _storyboard.Children.Clear();
            string id = _name + "animatedbrush";
            ColorAnimation animation = new ColorAnimation();
            animation.From = (Color)ColorConverter.ConvertFromString(_color1);
            animation.To = (Color)ColorConverter.ConvertFromString(_color2);
            animation.Duration = new Duration(TimeSpan.FromMilliseconds(Int32.Parse(_duration)));
            animation.AutoReverse = Boolean.Parse(node.Attributes["autoreverse"].Value);
            animation.RepeatBehavior = RepeatBehavior.Forever;
            Storyboard.SetTargetName(animation, id);
            Storyboard.SetTargetProperty(animation, new PropertyPath(SolidColorBrush.ColorProperty));
            _storyboard.Children.Add(animation);
            _storyboard.Begin(_ctrl, true);
            if (!_animated)
                _storyboard.Pause(_ctrl);           
        }

        /// <summary>
        /// Solid brushes ignore this. With runflag, the gradient only takes over the found child's
        /// run state. Otherwise that child's stop animation is replaced with one built from its
        /// current colours, and the whole storyboard restarts, paused again unless this brush is
        /// running; a change in child 1, for example, replaces the animation on the stop named with
        /// stop1.
        /// </summary>
        public void UpdateFromChild(AnimatedBrush brush0, Boolean runflag)
        {
            if (_type == 0)
                return;
            if (_animated)
                _storyboard.Pause(_ctrl);
            for (int i = 0; i < _animbrushes.Length; i++)
            {
                if (_animbrushes[i] == brush0)
                {
                    if (runflag)
                    {
                        // Run sets _animated, so the check at the end keeps the state Run chose.
                        Run(brush0._animated);                      
                        break;
                    }
                    _storyboard.Children.Remove(_animations[i]);
                    string id = _name + "stop" + i.ToString();
                    ColorAnimation animation = new ColorAnimation();
                    animation.From = (Color)ColorConverter.ConvertFromString(_animbrushes[i]._color1);
                    animation.To = (Color)ColorConverter.ConvertFromString(_animbrushes[i]._color2);
                    animation.Duration = new Duration(TimeSpan.FromMilliseconds(Int32.Parse(_animbrushes[i]._duration)));
                    animation.AutoReverse = true;
                    animation.RepeatBehavior = RepeatBehavior.Forever;
                    Storyboard.SetTargetName(animation, id);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(GradientStop.ColorProperty));
                    _storyboard.Children.Add(animation);
                    _animations[i] = animation;                   
                }
            }
            if (!runflag)
                _storyboard.Begin(_ctrl, true);
            if (!_animated)
                _storyboard.Pause(_ctrl);           
        }

    }
}
