using System;
using System.Collections.Generic;
using System.Xml;

namespace PelbeTro.Math
{
    /// <summary>
    /// A named curve (such as "Position.X" or "Opacity") given by keys over time. Between two keys
    /// the curve follows the later key's <see cref="KeyFrame.IncomingCurve"/>; before the first and
    /// after the last key it follows <see cref="PreBehavior"/> and <see cref="PostBehavior"/>.
    /// </summary>
    public class Envelope
    {
        private List<KeyFrame> _keyframes = new List<KeyFrame>();
        private Behavior _preBehavior = Behavior.Constant;
        private Behavior _postBehavior = Behavior.Constant;

        /// <summary>
        /// Name of the animated channel, e.g. "Position.X", "Rotation", "Scale.Y", "Opacity".
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// What the curve does before the first key (Constant by default).
        /// </summary>
        public Behavior PreBehavior
        {
            get { return _preBehavior; }
            set { _preBehavior = value; }
        }

        /// <summary>
        /// What the curve does after the last key (Constant by default).
        /// </summary>
        public Behavior PostBehavior
        {
            get { return _postBehavior; }
            set { _postBehavior = value; }
        }

        /// <summary>
        /// The keys. Callers may add keys in time order or move their times; evaluation puts them
        /// back in time order.
        /// </summary>
        public List<KeyFrame> Keyframes
        {
            get { return _keyframes; }
        }

        /// <summary>
        /// Time of the last key, 0 without keys.
        /// </summary>
        public double EndTime
        {
            get
            {
                SortKeys();
                return _keyframes.Count == 0 ? 0.0 : _keyframes[_keyframes.Count - 1].Time;
            }
        }

        #region Keys
        /// <summary>
        /// Sets the value at <paramref name="time"/>: the key already there gets the value, else a
        /// new key (Smooth curve) is inserted in time order. Returns that key.
        /// </summary>
        public KeyFrame AddKeyFrame(double time, double value)
        {
            int index = IndexOf(time);
            if (index >= 0)
            {
                _keyframes[index].Value = value;
                return _keyframes[index];
            }
            KeyFrame key = new KeyFrame(time, value);
            AddKeyFrame(key);
            return key;
        }

        /// <summary>
        /// Inserts <paramref name="key"/> in time order, in place of a key at the same time.
        /// </summary>
        public void AddKeyFrame(KeyFrame key)
        {
            SortKeys();
            int index = IndexOf(key.Time);
            if (index >= 0)
            {
                _keyframes[index] = key;
                return;
            }
            index = 0;
            while (index < _keyframes.Count && _keyframes[index].Time < key.Time)
                index++;
            _keyframes.Insert(index, key);
        }

        private int IndexOf(double time)
        {
            for (int i = 0; i < _keyframes.Count; i++)
            {
                if (_keyframes[i].Time == time)
                    return i;
            }
            return -1;
        }

        private void SortKeys()
        {
            for (int i = 1; i < _keyframes.Count; i++)
            {
                if (_keyframes[i].Time < _keyframes[i - 1].Time)
                {
                    _keyframes.Sort(delegate(KeyFrame a, KeyFrame b) { return a.Time.CompareTo(b.Time); });
                    return;
                }
            }
        }
        #endregion

        #region Evaluation
        /// <summary>
        /// The curve's value at <paramref name="time"/>, in a one-element array.
        /// </summary>
        public double[] Eval(double time)
        {
            return new double[] { Evaluate(time) };
        }

        /// <summary>
        /// The curve's value at <paramref name="time"/>: 0 without keys, the key's value with one
        /// key.
        /// </summary>
        public double Evaluate(double time)
        {
            SortKeys();
            int count = _keyframes.Count;
            if (count == 0)
                return 0.0;
            KeyFrame first = _keyframes[0];
            KeyFrame last = _keyframes[count - 1];
            if (count == 1)
                return first.Value;

            double offset = 0.0;
            if (time < first.Time)
            {
                switch (_preBehavior)
                {
                    case Behavior.Reset:
                        return 0.0;
                    case Behavior.Constant:
                        return first.Value;
                    case Behavior.Linear:
                        return first.Value + Outgoing(0, 1) / (_keyframes[1].Time - first.Time) * (time - first.Time);
                    default:
                        time = Wrap(time, _preBehavior, out offset);
                        break;
                }
            }
            else if (time > last.Time)
            {
                switch (_postBehavior)
                {
                    case Behavior.Reset:
                        return 0.0;
                    case Behavior.Constant:
                        return last.Value;
                    case Behavior.Linear:
                        return last.Value + Incoming(count - 2, count - 1) / (last.Time - _keyframes[count - 2].Time) * (time - last.Time);
                    default:
                        time = Wrap(time, _postBehavior, out offset);
                        break;
                }
            }

            int i = 1;
            while (i < count - 1 && time > _keyframes[i].Time)
                i++;
            KeyFrame key0 = _keyframes[i - 1];
            KeyFrame key1 = _keyframes[i];
            if (time <= key0.Time)
                return key0.Value + offset;
            if (time >= key1.Time)
                return key1.Value + offset;

            double t = (time - key0.Time) / (key1.Time - key0.Time);
            switch (key1.IncomingCurve)
            {
                case IncomingCurves.Hold:
                    return key0.Value + offset;
                case IncomingCurves.Linear:
                    return key0.Value + t * (key1.Value - key0.Value) + offset;
                case IncomingCurves.Bezier:
                case IncomingCurves.Custom:
                    return BezierValue(i - 1, i, time) + offset;
                default:
                    double t2 = t * t;
                    double t3 = t2 * t;
                    return (2 * t3 - 3 * t2 + 1) * key0.Value + (3 * t2 - 2 * t3) * key1.Value
                        + (t3 - 2 * t2 + t) * Outgoing(i - 1, i) + (t3 - t2) * Incoming(i - 1, i) + offset;
            }
        }

        /// <summary>
        /// Brings a time outside the keys back into them for the repeating behaviors;
        /// <paramref name="offset"/> is what OffsetRepeat adds to the value.
        /// </summary>
        private double Wrap(double time, Behavior behavior, out double offset)
        {
            KeyFrame first = _keyframes[0];
            KeyFrame last = _keyframes[_keyframes.Count - 1];
            double span = last.Time - first.Time;
            offset = 0.0;
            if (span <= 0.0)
                return first.Time;
            double cycles = System.Math.Floor((time - first.Time) / span);
            time -= cycles * span;
            if (behavior == Behavior.Oscillate && (long)cycles % 2 != 0)
                time = first.Time + last.Time - time;
            else if (behavior == Behavior.OffsetRepeat)
                offset = cycles * (last.Value - first.Value);
            return time;
        }

        /// <summary>
        /// Tangent of the curve as it leaves key <paramref name="index0"/> towards key
        /// <paramref name="index1"/>, as the change of value over that span; it depends on the
        /// curve kind of key <paramref name="index0"/>.
        /// </summary>
        public double Outgoing(int index0, int index1)
        {
            KeyFrame key0 = _keyframes[index0];
            KeyFrame key1 = _keyframes[index1];
            double span = key1.Time - key0.Time;
            switch (key0.IncomingCurve)
            {
                case IncomingCurves.Smooth:
                case IncomingCurves.Linear:
                    if (index0 == 0)
                        return Tangent(key0, key0.Continuity, 0.0, key1.Value - key0.Value);
                    KeyFrame prev = _keyframes[index0 - 1];
                    return span / (key1.Time - prev.Time) * Tangent(key0, key0.Continuity, key0.Value - prev.Value, key1.Value - key0.Value);
                case IncomingCurves.Hermite:
                    return key0.OutgoingTangent * span;
                case IncomingCurves.Bezier:
                case IncomingCurves.Custom:
                    return key0.OutgoingTime == 0.0 ? 0.0 : key0.OutgoingValue / key0.OutgoingTime * span;
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Tangent of the curve as it arrives at key <paramref name="index1"/> from key
        /// <paramref name="index0"/>, as the change of value over that span; it depends on the
        /// curve kind of key <paramref name="index1"/>.
        /// </summary>
        public double Incoming(int index0, int index1)
        {
            KeyFrame key0 = _keyframes[index0];
            KeyFrame key1 = _keyframes[index1];
            double span = key1.Time - key0.Time;
            switch (key1.IncomingCurve)
            {
                case IncomingCurves.Smooth:
                case IncomingCurves.Linear:
                    if (index1 == _keyframes.Count - 1)
                        return Tangent(key1, -key1.Continuity, key1.Value - key0.Value, 0.0);
                    KeyFrame next = _keyframes[index1 + 1];
                    return span / (next.Time - key0.Time) * Tangent(key1, -key1.Continuity, key1.Value - key0.Value, next.Value - key1.Value);
                case IncomingCurves.Hermite:
                    return key1.IncomingTangent * span;
                case IncomingCurves.Bezier:
                case IncomingCurves.Custom:
                    return key1.IncomingTime == 0.0 ? 0.0 : key1.IncomingValue / key1.IncomingTime * span;
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Tangent at a smooth or linear key from the changes of value over the span before and
        /// after it (Kochanek-Bartels; a linear key weighs both by 1). The continuity's sign is
        /// flipped for the incoming side.
        /// </summary>
        private static double Tangent(KeyFrame key, double continuity, double before, double after)
        {
            if (key.IncomingCurve == IncomingCurves.Linear)
                return before + after;
            return (1 - key.Tension) * ((1 + continuity) * (1 + key.Bias) * before + (1 - continuity) * (1 - key.Bias) * after);
        }

        /// <summary>
        /// Value at <paramref name="time"/> on the Bezier segment that ends at a Bezier key. The
        /// first handle is the start key's outgoing handle when it has one, else a third of the way
        /// along its outgoing tangent.
        /// </summary>
        private double BezierValue(int index0, int index1, double time)
        {
            KeyFrame key0 = _keyframes[index0];
            KeyFrame key1 = _keyframes[index1];
            double x1, y1;
            if (key0.IncomingCurve == IncomingCurves.Bezier || key0.IncomingCurve == IncomingCurves.Custom)
            {
                x1 = key0.Time + key0.OutgoingTime;
                y1 = key0.Value + key0.OutgoingValue;
            }
            else
            {
                x1 = key0.Time + (key1.Time - key0.Time) / 3.0;
                y1 = key0.Value + Outgoing(index0, index1) / 3.0;
            }
            double x2 = key1.Time + key1.IncomingTime;
            double y2 = key1.Value + key1.IncomingValue;

            // The time runs from key0 to key1 along the segment: find by bisection the point of
            // the segment whose time is the one asked for.
            double lo = 0.0, hi = 1.0, s = 0.5;
            for (int i = 0; i < 50; i++)
            {
                s = (lo + hi) / 2.0;
                if (Cubic(key0.Time, x1, x2, key1.Time, s) < time)
                    lo = s;
                else
                    hi = s;
            }
            return Cubic(key0.Value, y1, y2, key1.Value, s);
        }

        private static double Cubic(double p0, double p1, double p2, double p3, double s)
        {
            double r = 1.0 - s;
            return r * r * r * p0 + 3.0 * r * r * s * p1 + 3.0 * r * s * s * p2 + s * s * s * p3;
        }
        #endregion

        #region Xml
        /// <summary>
        /// Writes the envelope into <paramref name="element"/>: attributes Title, PreBehavior and
        /// PostBehavior, and one "Key" child per key with Time, Value, IncomingCurve and
        /// Parameters (the five numbers, space separated).
        /// </summary>
        public void WriteToXml(XmlElement element)
        {
            element.SetAttribute("Title", Title);
            element.SetAttribute("PreBehavior", _preBehavior.ToString());
            element.SetAttribute("PostBehavior", _postBehavior.ToString());
            foreach (KeyFrame key in _keyframes)
            {
                XmlElement keyElement = element.OwnerDocument.CreateElement("Key");
                keyElement.SetAttribute("Time", XmlConvert.ToString(key.Time));
                keyElement.SetAttribute("Value", XmlConvert.ToString(key.Value));
                keyElement.SetAttribute("IncomingCurve", key.IncomingCurve.ToString());
                string[] parameters = new string[key.Parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                    parameters[i] = XmlConvert.ToString(key.Parameters[i]);
                keyElement.SetAttribute("Parameters", string.Join(" ", parameters));
                element.AppendChild(keyElement);
            }
        }

        /// <summary>
        /// Replaces title, behaviors and keys with those written by <see cref="WriteToXml"/>.
        /// </summary>
        public void ReadFromXml(XmlElement element)
        {
            Title = element.GetAttribute("Title");
            _preBehavior = (Behavior)Enum.Parse(typeof(Behavior), element.GetAttribute("PreBehavior"));
            _postBehavior = (Behavior)Enum.Parse(typeof(Behavior), element.GetAttribute("PostBehavior"));
            _keyframes.Clear();
            foreach (XmlElement keyElement in element.SelectNodes("Key"))
            {
                KeyFrame key = new KeyFrame(XmlConvert.ToDouble(keyElement.GetAttribute("Time")), XmlConvert.ToDouble(keyElement.GetAttribute("Value")));
                key.IncomingCurve = (IncomingCurves)Enum.Parse(typeof(IncomingCurves), keyElement.GetAttribute("IncomingCurve"));
                string[] parameters = keyElement.GetAttribute("Parameters").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parameters.Length && i < key.Parameters.Length; i++)
                    key.Parameters[i] = XmlConvert.ToDouble(parameters[i]);
                _keyframes.Add(key);
            }
        }
        #endregion
    }
}
