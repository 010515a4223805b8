/*
 * Tests the keyframe envelope: values between keys for each curve, the behaviors before and after
 * the keys, keys kept sorted with one per time, and an XML round trip like the one used to copy
 * channels. The last test covers MathHelper. A key's IncomingCurve shapes the segment that ends at
 * it. Several expected numbers follow from the midpoint of a cubic Hermite over a unit interval,
 * (p0 + p1) / 2 + (m0 - m1) / 8, where m0 and m1 are the tangents.
 */
using System.IO;
using System.Xml;
using PelbeTro.Math;
using Xunit;

namespace Comic.Tests
{
    public class MathTests
    {
        /// <summary>
        /// Two keys, (0, 0) and (1, 1), both set to the given curve, so the whole span from 0 to 1
        /// uses it.
        /// </summary>
        private static Envelope TwoKeys(IncomingCurves curve)
        {
            Envelope env = new Envelope();
            env.AddKeyFrame(0, 0).IncomingCurve = curve;
            env.AddKeyFrame(1, 1).IncomingCurve = curve;
            return env;
        }

        [Fact]
        public void EvaluatesEachCurveBetweenKeys()
        {
            // Hold keeps the earlier key's value until the next key's time is reached.
            Assert.Equal(0.0, TwoKeys(IncomingCurves.Hold).Evaluate(0.5));
            Assert.Equal(1.0, TwoKeys(IncomingCurves.Hold).Evaluate(1.0));
            Assert.Equal(0.25, TwoKeys(IncomingCurves.Linear).Evaluate(0.25), 9);

            // Smooth (TCB) through 0, 1, 0: rises past the straight line; tension 1 flattens the
            // tangents so that it eases in and out; continuity and bias turn the tangent at the top.
            Envelope smooth = new Envelope();
            smooth.AddKeyFrame(0, 0);
            smooth.AddKeyFrame(1, 1);
            smooth.AddKeyFrame(2, 0);
            // The default curve is smooth. 0.625 = 0.5 + (1 - 0) / 8 fits a slope of 1 leaving the
            // first key and a flat tangent at the top, whose two neighbours are equal.
            Assert.Equal(0.625, smooth.Evaluate(0.5), 9);
            smooth.Keyframes[0].Tension = 1;
            smooth.Keyframes[1].Tension = 1;
            // Both tangents are zero: 0.5 + (0 - 0) / 8 = 0.5.
            Assert.Equal(0.5, smooth.Evaluate(0.5), 9);
            smooth.Keyframes[0].Tension = 0;
            smooth.Keyframes[1].Tension = 0;
            smooth.Keyframes[1].Continuity = 1;
            // Continuity 1 at the top takes the arriving tangent from the falling segment after
            // it, -1: 0.5 + (1 + 1) / 8 = 0.75.
            Assert.Equal(0.75, smooth.Evaluate(0.5), 9);
            smooth.Keyframes[1].Continuity = 0;
            smooth.Keyframes[1].Bias = 1;
            // Bias 1 takes the arriving tangent from the rising segment before the top, 1: 0.5 +
            // (1 - 1) / 8 = 0.5.
            Assert.Equal(0.5, smooth.Evaluate(0.5), 9);

            Envelope hermite = TwoKeys(IncomingCurves.Hermite);
            hermite.Keyframes[0].OutgoingTangent = 2;
            // Tangent 2 leaving the first key and 0 arriving at the second: 0.5 + (2 - 0) / 8 =
            // 0.75.
            Assert.Equal(0.75, hermite.Evaluate(0.5), 9);

            // Handles a third of the way along the time, flat: the value eases as 3t² - 2t³.
            Envelope bezier = TwoKeys(IncomingCurves.Bezier);
            bezier.Keyframes[0].OutgoingTime = 1 / 3.0;
            bezier.Keyframes[1].IncomingTime = -1 / 3.0;
            // With time handles at one and two thirds, time runs linearly, so at 0.25 the value is
            // 3 × 0.0625 - 2 × 0.015625 = 0.15625.
            Assert.Equal(0.15625, bezier.Evaluate(0.25), 6);

            // An envelope with no keys gives 0, and one with a single key gives that key's value
            // at any time.
            Assert.Equal(0.0, new Envelope().Evaluate(3));
            Envelope single = new Envelope();
            single.AddKeyFrame(2, 7);
            Assert.Equal(7.0, single.Evaluate(-5));
        }

        /// <summary>
        /// The keys are (0, 1), (1, 2) and (2, 5), a span of 2 rising by 4. Repeat wraps -0.5 to
        /// 1.5 (3.5) and 2.5 to 0.5 (1.5). Oscillate mirrors them to 0.5 (1.5) and 1.5 (3.5).
        /// OffsetRepeat shifts the repeat by the rise: 3.5 - 4 and 1.5 + 4. Linear extends the end
        /// slopes: 1 - 1 = 0 and 5 + 3 = 8.
        /// </summary>
        [Theory]
        [InlineData(Behavior.Reset, -1.0, 0.0)]
        [InlineData(Behavior.Reset, 3.0, 0.0)]
        [InlineData(Behavior.Constant, -1.0, 1.0)]
        [InlineData(Behavior.Constant, 3.0, 5.0)]
        [InlineData(Behavior.Repeat, -0.5, 3.5)]
        [InlineData(Behavior.Repeat, 2.5, 1.5)]
        [InlineData(Behavior.Oscillate, -0.5, 1.5)]
        [InlineData(Behavior.Oscillate, 2.5, 3.5)]
        [InlineData(Behavior.OffsetRepeat, -0.5, -0.5)]
        [InlineData(Behavior.OffsetRepeat, 2.5, 5.5)]
        [InlineData(Behavior.Linear, -1.0, 0.0)]
        [InlineData(Behavior.Linear, 3.0, 8.0)]
        public void BehaviorsGiveTheValueBeyondTheKeys(Behavior behavior, double time, double expected)
        {
            Envelope env = new Envelope();
            env.AddKeyFrame(0, 1).IncomingCurve = IncomingCurves.Linear;
            env.AddKeyFrame(1, 2).IncomingCurve = IncomingCurves.Linear;
            env.AddKeyFrame(2, 5).IncomingCurve = IncomingCurves.Linear;
            env.PreBehavior = behavior;
            env.PostBehavior = behavior;
            Assert.Equal(expected, env.Evaluate(time), 9);
        }

        [Fact]
        public void KeysStayInTimeOrderAndOnePerTime()
        {
            Envelope env = new Envelope();
            env.AddKeyFrame(2, 20);
            env.AddKeyFrame(0, 0);
            KeyFrame key = env.AddKeyFrame(2, 30);
            // A key added at a time already used replaces the old key, and keys stay in time order
            // whatever order they are added in.
            Assert.Equal(2, env.Keyframes.Count);
            Assert.Same(key, env.Keyframes[1]);
            Assert.Equal(30.0, key.Value);
            Assert.Equal(2.0, env.EndTime);

            KeyFrame replacement = new KeyFrame(0, 5);
            env.AddKeyFrame(replacement);
            Assert.Same(replacement, env.Keyframes[0]);

            // A key dragged past its neighbour (as the graph editor does) is evaluated in its new place.
            replacement.Time = 4;
            replacement.IncomingCurve = IncomingCurves.Linear;
            Assert.Equal(4.0, env.EndTime);
            // The keys are now at 2 (value 30) and 4 (value 5), with the linear curve on the moved
            // key, so time 3 is halfway: 30 + (5 - 30) / 2 = 17.5.
            Assert.Equal(17.5, env.Evaluate(3), 9);
        }

        [Fact]
        public void CopyAndPasteOfChannelsKeepsTheCurve()
        {
            Envelope source = new Envelope();
            source.Title = "Opacity";
            source.PostBehavior = Behavior.Oscillate;
            source.AddKeyFrame(0, 0.25);
            KeyFrame k = source.AddKeyFrame(1.5, 1);
            k.IncomingCurve = IncomingCurves.Bezier;
            k.IncomingTime = -0.5;
            k.IncomingValue = 0.1;
            source.Keyframes[0].Tension = 0.3;
            source.AddKeyFrame(3, 0).IncomingCurve = IncomingCurves.Hold;

            // As AnimatePane.CopyChannelsExecuted writes the buffer...
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Envelopes");
            XmlElement xe = doc.CreateElement("Envelope");
            source.WriteToXml(xe);
            root.AppendChild(xe);
            doc.AppendChild(doc.CreateProcessingInstruction("xml", "version='1.0' encoding='utf-8'"));
            doc.AppendChild(root);
            byte[] buffer;
            using (MemoryStream stream = new MemoryStream())
            {
                doc.Save(stream);
                buffer = stream.ToArray();
            }

            // ...and PasteChannelsExecuted reads it back.
            XmlDocument read = new XmlDocument();
            // With no resolver, loading the buffer fetches no external entities or DTDs.
            read.XmlResolver = null;
            read.Load(new MemoryStream(buffer));
            XmlNodeList envelopes = read.GetElementsByTagName("Envelope");
            Assert.Equal(1, envelopes.Count);
            Envelope env = new Envelope();
            env.ReadFromXml((XmlElement)envelopes[0]);

            Assert.Equal("Opacity", env.Title);
            // PreBehavior was never set on the source, and it comes back as Constant.
            Assert.Equal(Behavior.Constant, env.PreBehavior);
            Assert.Equal(Behavior.Oscillate, env.PostBehavior);
            Assert.Equal(3, env.Keyframes.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(source.Keyframes[i].Time, env.Keyframes[i].Time);
                Assert.Equal(source.Keyframes[i].Value, env.Keyframes[i].Value);
                Assert.Equal(source.Keyframes[i].IncomingCurve, env.Keyframes[i].IncomingCurve);
                Assert.Equal(source.Keyframes[i].Parameters, env.Keyframes[i].Parameters);
            }
            // A time inside the first segment, one inside the last, and one past the end where
            // Oscillate applies must all evaluate the same in both envelopes.
            foreach (double t in new double[] { 0.7, 2.9, 4.1 })
                Assert.Equal(source.Evaluate(t), env.Evaluate(t));
        }

        [Fact]
        public void MathHelperEasesClampsAndConverts()
        {
            // Smoothstep is 3t² - 2t³ inside 0 to 1, the same 0.15625 as the Bezier case. Values
            // outside that range give 0 and 1.
            Assert.Equal(0.15625, MathHelper.Smoothstep(0.25), 9);
            Assert.Equal(0.0, MathHelper.Smoothstep(-1));
            Assert.Equal(1.0, MathHelper.Smoothstep(2));
            Assert.Equal(-1.0, MathHelper.Clamp(-3, -1, 1));
            Assert.Equal(System.Math.PI, MathHelper.Radians(180), 12);
        }
    }
}
