/*
 * Runs a particle effect described by a Data tree, advancing it in substeps through Step. Each
 * Step lets pre-emission operators rewrite control points and then runs the emitters, which call
 * Spawn. Spawn seeds a particle from the definition's constants and passes it through every
 * enabled initializer. Step then applies each enabled operator to all particles, runs constraints
 * after basic movement, removes particles whose lifespan field went negative, and stores
 * control-point history for the next call. Classes are dispatched through a chain of methods, and
 * an unclaimed class raises NotSupportedException unless it is a pre-emission or per-particle
 * operator that CollectionOperator accepts. V[0] is a particle's current position and V[2] its
 * previous one, so velocity is their difference over previousStep.
 */
using System;
using System.Collections.Generic;

namespace Wish.Quarezo.Native {
	/// <summary>
	/// One instance owns the particle list, the shared InputContext and every per-operator
	/// dictionary below. Nearly all of that state is keyed by the operator's Data node, so two
	/// operators never share state even when they have the same class.
	/// </summary>
	public sealed class Simulation {
		/// <summary>
		/// For each pin operator, the Id of the particle it pinned most recently. When the pin
		/// moves to another particle, the old one has its S[34] reset to 1, which releases it
		/// again.
		/// </summary>
		readonly Dictionary<Data, int> pinnedIds = new Dictionary<Data, int>();
		/// <summary>
		/// For each C_INIT_RemapParticleCountToScalar initializer, how many spawned particles it
		/// has counted so far. The count feeds the remap and can wrap back to zero.
		/// </summary>
		readonly Dictionary<Data, int> remapCounts = new Dictionary<Data, int>();
		/// <summary>
		/// Lightning state for each generator: when it may next rebuild the bolt, and the row count
		/// that later rebuilds are padded to.
		/// </summary>
		readonly Dictionary<Data, BoltState> bolts = new Dictionary<Data, BoltState>();
		/// <summary>
		/// Sequential-path state shared by C_INIT_CreateSequentialPathV2 and
		/// C_OP_MaintainSequentialPath. It holds the parameter, slot, direction and a random bulge
		/// that is drawn once.
		/// </summary>
		readonly Dictionary<Data, PathState> pathStates = new Dictionary<Data, PathState>();
		/// <summary>
		/// Resting link length for each rope constraint. It is either the authored
		/// m_flInitialRestingLength or is inferred once from the particles' initial positions and
		/// then reused.
		/// </summary>
		readonly Dictionary<Data, float> ropeBaseLengths = new Dictionary<Data, float>();
		/// <summary>
		/// For each C_OP_LerpEndCapScalar operator, the value each particle (by Id) had when the
		/// endcap started. That value is the start of the lerp.
		/// </summary>
		readonly Dictionary<Data, Dictionary<int, float>> endcapValues = new Dictionary<Data, Dictionary<int, float>>();
		public readonly Inputs Inputs = new Inputs();
		public readonly string Resource;
		public readonly Data Definition;
		public readonly InputContext Context;
		public readonly List<Particle> Particles = new List<Particle>();
		/// <summary>
		/// Emitting gates the whole emitter loop in Step. Setting Endcap enables ENDCAP_ON
		/// operators, disables ENDCAP_OFF ones, and makes the next Step record endcapStarted.
		/// </summary>
		public bool Emitting = true, Endcap;
		/// <summary>
		/// Events is cleared at the start of every Step and then gathers user events and kill
		/// events for the caller. ParentEvents is read by continuous emitters that spawn from
		/// killed parents, and is cleared at the end of Step, so it must be filled before each
		/// call.
		/// </summary>
		public readonly List<ParticleEvent> Events = new List<ParticleEvent>();
		public readonly List<ParticleEvent> ParentEvents = new List<ParticleEvent>();
		/// <summary>
		/// Control-point positions and frames as they were at the end of the last Step. They are
		/// rebuilt there and serve as the "previous" values for lock, inherit-velocity, speed and
		/// path interpolation.
		/// </summary>
		readonly Dictionary<int, V3> previousControlPoints = new Dictionary<int, V3>();
		readonly Dictionary<int, Frame> previousControlFrames = new Dictionary<int, Frame>();
		/// <summary>
		/// Fractional emission left over per emitter, so rates below one particle per step still
		/// emit over time.
		/// </summary>
		readonly Dictionary<Data, double> carry = new Dictionary<Data, double>();
		/// <summary>
		/// Instantaneous emitters that have already fired. A burst happens only once until Restart.
		/// </summary>
		readonly HashSet<Data> burstDone = new HashSet<Data>();
		readonly Dictionary<Data, V3> priorSpeedVelocity = new Dictionary<Data, V3>();
		/// <summary>
		/// previousStep is the length of the last step. It turns velocities into position offsets
		/// (V[2] = V[0] - v * previousStep) and rescales motion when dt changes. endcapStarted
		/// stays at -1 until the first Step with Endcap set.
		/// </summary>
		float previousStep = 1f / 120f, endcapStarted = -1f;
		/// <summary>
		/// The particle cap from m_nMaxParticles (default 1000). Spawn refuses new particles at
		/// this count, and lightning output is truncated to it.
		/// </summary>
		readonly int maximum;
		/// <summary>
		/// Hook for operator classes not handled here. Returning true counts the operator as
		/// applied, and returning false lets the unsupported-class exception through.
		/// </summary>
		public Func<Data, bool> CollectionOperator;
		/// <summary>
		/// Index cursors shared by several snapshot- and parent-reading initializers. Each is keyed
		/// by its own operator node.
		/// </summary>
		readonly Dictionary<Data, int> snapshotCursors = new Dictionary<Data, int>();
		V3 previousOrigin;
		/// <summary>
		/// False until the first Step has finished. It guards every use of previousOrigin and the
		/// control-point history.
		/// </summary>
		bool started;
		int orbitCount;
		/// <summary>
		/// Total particles ever spawned. Each new particle takes the current value as its Id, and
		/// Restart does not reset it.
		/// </summary>
		public int Emitted { get; private set; }

		/// <summary>
		/// Reads the particle cap and rejects a definition with no value. Any enabled constraint
		/// other than the two supported classes is refused here, so it fails at construction rather
		/// than during a Step.
		/// </summary>
		public Simulation(string resource, Data definition, int seed = 1) {
			Resource = resource; Definition = definition; Context = new InputContext(seed);
			maximum = definition.I("m_nMaxParticles", 1000);
			if (definition.Value == null) throw new ArgumentException("Missing original definition: " + resource);
			foreach (Data op in definition["m_Constraints"].Items)
				if (Enabled(op) && op.S("_class") != "C_OP_ConstrainDistance" && op.S("_class") != "C_OP_RopeSpringConstraint") throw Unsupported(op);
		}

		/// <summary>
		/// Handles pinning and vector-to-float expressions. Everything else goes on to the path and
		/// the remaining operators.
		/// </summary>
		bool OperateAdditional(Data op, float dt) {
			var c = Context; var p = c.Particle;
			switch (op.S("_class")) {
			case "C_OP_PinParticleToCP":
				// Pins that can break or that keep the particle's initial velocity need state this
				// code does not track, so they are refused.
				if (op.S("m_nPinBreakType", "PARTICLE_PIN_DISTANCE_NONE") != "PARTICLE_PIN_DISTANCE_NONE" || op.B("m_bRetainInitialVelocity", false)) throw new NotSupportedException("Authored breakable/velocity-inheriting pin requires stateful adapter");
				int count = (int)Inputs.Scalar(op["m_nParticleNumber"], c), index;
				string selection = op.S("m_nParticleSelection", "PARTICLE_SELECTION_FIRST");
				// FIRST counts from the front and LAST from the back: with 10 particles and
				// m_nParticleNumber 2, FIRST picks index 2 and LAST picks 10 - 2 - 1 = 7. Both
				// clamp to a valid index. NUMBER can yield -1 for a negative number, which pins
				// nothing.
				if (selection == "PARTICLE_SELECTION_FIRST") index = Math.Max(0, Math.Min(Particles.Count - 1, count));
				else if (selection == "PARTICLE_SELECTION_LAST") index = Math.Max(0, Math.Min(Particles.Count - 1, Particles.Count - count - 1));
				else if (selection == "PARTICLE_SELECTION_NUMBER") index = Math.Max(-1, Math.Min(Particles.Count - 1, count));
				else throw Unsupported(op);
				// The pin bookkeeping runs once per step, while the first particle is being
				// processed. If the chosen Id differs from last step's, the old particle is
				// released by setting its S[34] back to 1.
				if (c.Index == 0 && index >= 0) {
					int pinnedId = Particles[index].Id;
					if (pinnedIds.TryGetValue(op, out var previous) && previous != pinnedId)
						foreach (Particle q in Particles) if (q.Id == previous) { q.S[34] = 1f; break; }
					pinnedIds[op] = pinnedId;
				}
				// Every particle except the chosen one passes through unchanged, but the operator
				// still counts as handled.
				if (c.Index != index) return true;
				Frame pinFrame = c.Transform(op.I("m_nControlPointNumber", 0));
				// With m_bOffsetLocal the offset is rotated into the control point's frame;
				// otherwise it is added in world axes.
				V3 offset = Inputs.Vector(op["m_vecOffset"], c), point = op.B("m_bOffsetLocal", false) ? pinFrame.Point(offset) : pinFrame.Position + offset;
				// S[34] = 0 marks the particle as pinned. BasicMovement multiplies acceleration by
				// S[34], and the rope constraint treats a zero there as fixed.
				p.S[34] = 0f;
				p.V[0] = V3.Lerp(p.V[0], point, Inputs.Scalar(op["m_flInterpolation"], c, 1f));
				// Copying the new position into V[2] removes any implied velocity, so the pinned
				// particle does not drift after the pin moves it.
				p.V[2] = p.V[0];
				return true;
			case "C_OP_SetFloatAttributeToVectorExpression":
				V3 vectorA = Inputs.Vector(op["m_vInput1"], c), vectorB = Inputs.Vector(op["m_vInput2"], c);
				float scalar;
				switch (op.S("m_nExpression", "VECTOR_FLOAT_EXPRESSION_DOTPRODUCT")) {
				case "VECTOR_FLOAT_EXPRESSION_DOTPRODUCT": scalar = V3.Dot(vectorA, vectorB); break;
				case "VECTOR_FLOAT_EXPRESSION_DISTANCE": scalar = (vectorA - vectorB).Length; break;
				case "VECTOR_FLOAT_EXPRESSION_DISTANCESQR": scalar = V3.Dot(vectorA - vectorB, vectorA - vectorB); break;
				case "VECTOR_FLOAT_EXPRESSION_INPUT1_LENGTH": scalar = vectorA.Length; break;
				case "VECTOR_FLOAT_EXPRESSION_INPUT1_LENGTHSQR": scalar = V3.Dot(vectorA, vectorA); break;
				default: throw Unsupported(op);
				}
				int field = op.I("m_nOutputField", 3);
				string method = op.S("m_nSetMethod", "PARTICLE_SET_REPLACE_VALUE");
				// Output fields 4, 5, 12 and 20 are treated as angles: the result is converted
				// from degrees to radians (π/180), except when the set method scales an existing
				// value.
				if ((field == 4 || field == 5 || field == 12 || field == 20) && method != "PARTICLE_SET_SCALE_INITIAL_VALUE" && method != "PARTICLE_SET_SCALE_CURRENT_VALUE") scalar *= 0.017453292f;
				// Inputs.Set combines the expression result with the particle's initial and
				// current value of the field according to the set method. The optional output
				// remap is applied afterwards.
				scalar = Inputs.Set(scalar, p.InitialS[field], p.S[field], dt, method);
				if (op.Has("m_flOutputRemap")) scalar = Inputs.Map(op["m_flOutputRemap"], scalar);
				// Fields 7 and 16 are kept within 0..1.
				p.S[field] = field == 7 || field == 16 ? Inputs.Clamp(scalar, 0f, 1f) : scalar;
				return true;
			default:
				// Class names not matched here go to the sequential-path operator and then to the
				// remaining operators. A false result from both means the class is unhandled.
				return MaintainPath(op) || OperateGun(op, dt);
			}
		}
		/// <summary>
		/// Copies one attribute from a parent particle into the new particle. The parent is chosen
		/// by a per-operator cursor or at random.
		/// </summary>
		bool InheritParent(Data op) {
			if (op.S("_class") != "C_INIT_InheritFromParentParticles") return false;
			InputContext c = Context; var sources = c.ParentParticles;
			// With no parent particles the initializer still reports itself handled, but writes
			// nothing.
			if (sources == null || sources.Count == 0) return true;
			if (op.B("m_bRandomDistribution", false) && op.I("m_nRandomSeed", 0) != 0)
				throw new NotSupportedException("Explicitly seeded parent inheritance requires native seeded random adapter");
			// The cursor restarts at 0 when it is new or has run past the current parent count,
			// since the parent list can shrink between spawns.
			int index; if (!snapshotCursors.TryGetValue(op, out index) || index < 0 || index >= sources.Count) index = 0;
			if (op.B("m_bRandomDistribution", false)) index = c.Random.Next(sources.Count);
			// The cursor advances by m_nIncrement even when a random parent was chosen. For
			// example, increment 2 reads parents 0, 2, 4 and then restarts at 0 once the cursor
			// leaves the list.
			snapshotCursors[op] = index + op.I("m_nIncrement", 1);
			int field = op.I("m_nFieldOutput", 3); float scale = op.F("m_flScale", 1f);
			Particle destination = c.Particle, source = sources[index];
			// These field numbers are handled as vectors; all others are scalars.
			// InitFromCPSnapshot uses the same set.
			if (field == 0 || field == 2 || field == 6 || field == 15 || field == 17 || field == 21 || field == 30 || field == 32) {
				V3 value = source.V[field] * scale;
				// Colour (field 6) is clamped per channel to 0..1 after scaling; other vectors are
				// copied scaled and unclamped.
				destination.V[field] = field == 6 ? new V3(Saturate(value.X), Saturate(value.Y), Saturate(value.Z)) : value;
			} else {
				float value = source.S[field] * scale;
				destination.S[field] = field == 7 || field == 16 ? Saturate(value) : value;
			}
			// From behaviour version 9 on, the child also records which parent it came from (S[33]
			// index, S[46] Id) and keeps a reference to it.
			if (Definition.I("m_nBehaviorVersion") >= 9) {
				destination.S[33] = index;
				destination.S[46] = source.Id;
				destination.Parent = source;
			}
			return true;
		}
		/// <summary>
		/// Uniform value between a and b drawn from the context's random generator. The vector form
		/// draws each axis on its own, X first.
		/// </summary>
		float RandomBetween(float a, float b) { return a + (b - a) * (float)Context.Random.NextDouble(); }
		V3 RandomVector(V3 a, V3 b) { return new V3(RandomBetween(a.X, b.X), RandomBetween(a.Y, b.Y), RandomBetween(a.Z, b.Z)); }

		/// <summary>
		/// Places a particle inside a radius shell around a control point and, unless the velocity
		/// field is negative, gives it a radial speed plus a random local-frame velocity.
		/// </summary>
		void CreateSphere(Data op) {
			InputContext c = Context;
			Particle p = c.Particle;
			int control = op["m_TransformInput"].I("m_nControlPoint", 0);
			// Only plain control-point transforms are supported. Any other transform type is
			// refused.
			if (op["m_TransformInput"].Has("m_nType") && op["m_TransformInput"].S("m_nType") != "PTRANSFORM_TYPE_CONTROL_POINT") throw new NotSupportedException("Sphere transform mode");
			V3 directionValue;
			// Rejection sampling: points are drawn in the cube until one lies inside the unit ball
			// and is not near zero. The point's length d is then reused as the radial fraction.
			do { directionValue = RandomVector(new V3(-1f, -1f, -1f), new V3(1f, 1f, 1f)); } while (directionValue.Length > 1f || directionValue.Length < 0.0000001f);
			float d = directionValue.Length;
			V3 bias = V3.From(op["m_vecDistanceBiasAbs"]);
			// Axes with a non-zero m_vecDistanceBiasAbs component fold the direction into the
			// positive half on that axis.
			directionValue = new V3(bias.X != 0f ? Math.Abs(directionValue.X) : directionValue.X, bias.Y != 0f ? Math.Abs(directionValue.Y) : directionValue.Y, bias.Z != 0f ? Math.Abs(directionValue.Z) : directionValue.Z);
			V3 distance = Inputs.Vector(op["m_vecDistanceBias"], c, new V3(1f, 1f, 1f));
			// Per-axis distance bias stretches the direction before it is renormalised. For
			// example, a bias of (1, 1, 0) flattens the spawn directions onto the XY plane.
			var direction = V3.Mul(directionValue, distance).Normalized;
			Frame frame = c.Transform(control);
			// Local coordinates rotate the direction by the control point's frame only when a bias
			// is present. An unbiased direction is random anyway.
			if (op.B("m_bLocalCoords", false) && (distance.X != 1f || distance.Y != 1f || distance.Z != 1f || bias.Length != 0f)) direction = frame.Direction(direction);
			float minRadius = Inputs.Scalar(op["m_fRadiusMin"], c), maxRadius = Inputs.Scalar(op["m_fRadiusMax"], c);
			// The radius blends from min to max by d. With radii 10 and 20 and d = 0.5, the
			// particle lands 15 units from the control point.
			V3 position = frame.Position + direction * (minRadius + (maxRadius - minRadius) * d);
			int fieldPosition = op.I("m_nFieldOutput", 0), fieldVelocity = op.I("m_nFieldVelocity", 2);
			p.V[fieldPosition] = position;
			// A negative velocity field means no speed is applied. The previous position is synced
			// only when the output field is the position.
			if (fieldVelocity < 0) {
				if (fieldPosition == 0) p.V[2] = position;
				return;
			}
			// The speed exponent is clamped to ±255 and truncated to quarter steps. For example,
			// 1.3 becomes 1.25, so t = r^1.25 for a random r kept above 1e-7.
			float exponent = Inputs.Clamp(op.F("m_fSpeedRandExp", 1f), -255f, 255f), t = (float)Math.Pow(Math.Max(1e-7, Context.Random.NextDouble()), Math.Truncate(exponent * 4f) / 4d);
			float minSpeed = Inputs.Scalar(op["m_fSpeedMin"], c), maxSpeed = Inputs.Scalar(op["m_fSpeedMax"], c);
			V3 local = RandomVector(Inputs.Vector(op["m_LocalCoordinateSystemSpeedMin"], c), Inputs.Vector(op["m_LocalCoordinateSystemSpeedMax"], c));
			// Total velocity is the radial speed along the spawn direction plus a random vector
			// from the local speed box, rotated into the control point's frame.
			V3 velocity = direction * (minSpeed + (maxSpeed - minSpeed) * t) + frame.Direction(local);
			if (fieldPosition == 0) p.V[2] = position;
			// When writing the previous-position field, velocity is stored as an offset of one
			// previous step back from the position. Any other field receives position minus the
			// raw velocity.
			p.V[fieldVelocity] = position - velocity * (fieldVelocity == 2 ? previousStep : 1f);
		}

		/// <summary>
		/// Emits at a rate driven by a noise signal. Fractional counts carry between steps, and
		/// births are spread across the part of the step inside the emission window.
		/// </summary>
		void EmitNoise(Data emitter, float age0, float dt, V3 origin) {
			InputContext c = Context;
			float start = Inputs.Scalar(emitter["m_flStartTime"], c), duration = Math.Max(0f, Inputs.Scalar(emitter["m_flEmissionDuration"], c));
			// Returns once the system is younger than the start time, or once a positive duration
			// ended before this step began.
			if (c.Age < start || duration > 0f && age0 > start + duration) return;
			int pointControl = emitter.I("m_nWorldNoisePoint", -1);
			// Noise is sampled at a world point taken from a control point plus offset when one is
			// set, or at the zero vector otherwise, scaled by m_flWorldNoiseScale.
			V3 p = (pointControl >= 0 ? c.CP(pointControl) + V3.From(emitter["m_vecOffsetLoc"]) : new V3()) * emitter.F("m_flWorldNoiseScale", 0.001f);
			// The noise moves over time: (offset + age) times the noise scale, plus whole
			// milliseconds of age times the world time scale. The result is added to every axis of
			// the sample point.
			float offset = (emitter.F("m_flOffset", 0f) + c.Age) * Inputs.Scalar(emitter["m_flNoiseScale"], c, 0.1f) + (int)(c.Age * 1000f) * emitter.F("m_flWorldTimeScale", 0f);
			float signal = NativeNoise.Scalar(p + new V3(offset, offset, offset));
			bool absolute = emitter.B("m_bAbsVal", false);
			if (absolute) signal = Math.Abs(signal);
			if (emitter.B("m_bAbsValInv", false)) signal = 1f - signal;
			float min = Inputs.Scalar(emitter["m_flOutputMin"], c), range = Inputs.Scalar(emitter["m_flOutputMax"], c, 100f) - min;
			float weight = absolute ? 1f : 0.5f;
			// Without absolute value, weight 0.5 maps the signal around the middle of the range.
			// With min 0, max 100 and signal 0.2, the rate is 50 * 0.2 + 50 = 60. With absolute
			// value the signal scales the whole range from min. Negative rates become 0.
			float rate = Math.Max(0f, range * weight * signal + (1f - weight) * range + min);
			int controlRate = emitter.I("m_nScaleControlPoint", -1), component = emitter.I("m_nScaleControlPointField", 0);
			// An optional control-point component multiplies the rate, with negative components
			// treated as 0.
			if (controlRate >= 0 && component != -1) rate *= Math.Max(0f, c.CP(controlRate)[component]);
			if (rate <= 0f) return;
			// A first call starts with one particle already due, so the emitter fires on its first
			// active step. For example, rate 30 over a 0.1-second window gives due 1 + 3 = 4, so 4
			// spawns and a carry of 0.
			if (!carry.TryGetValue(emitter, out double due)) due = 1;
			float start2 = duration > 0 ? Math.Max(age0, start) : age0, end = duration > 0 ? Math.Min(c.Age, start + duration) : c.Age;
			due += Math.Max(0f, end - start2) * rate;
			int count = (int)Math.Floor(due);
			carry[emitter] = due - count;
			// The i-th birth falls at start2 + span * (i + 1) / count, so births end exactly at
			// the window's end. The last argument stays equal to the pre-batch count plus count,
			// as long as no spawn is refused at the cap.
			for (int i = 0; i < count; i++) Spawn(start2 + (end - start2) * (i + 1) / Math.Max(1, count), origin, count, Particles.Count + count - i);
		}

		/// <summary>
		/// Gives each particle a table of 16 random floats per operator, created on first use and
		/// stored on the particle. The same operator therefore sees the same values for that
		/// particle on every step. Callers read fixed slots from the table.
		/// </summary>
		float[] OscillationRandom(Data op) {
			if (!Context.Particle.OperatorRandom.TryGetValue(op, out float[] random)) {
				random = new float[16];
				for (int i = 0; i < random.Length; i++) random[i] = (float)Context.Random.NextDouble();
				Context.Particle.OperatorRandom.Add(op, random);
			}
			return random;
		}

		/// <summary>
		/// Handles vector oscillation and user events; other classes continue to the snapshot
		/// operators.
		/// </summary>
		bool OperateAmbient(Data op, float dt) {
			InputContext c = Context; Particle p = c.Particle;
			switch (op.S("_class")) {
			case "C_OP_OscillateVector":
				// Particles with no positive lifespan are skipped, which also avoids dividing by
				// zero below.
				if (p.S[1] <= 0f) return true;
				float[] random = OscillationRandom(op);
				float startMin = op.F("m_flStartTime_min"), startMax = op.F("m_flStartTime_max"), endMin = op.F("m_flEndTime_min", 1f), endMax = op.F("m_flEndTime_max", 1f);
				// The active window is randomised per particle, start from slot 11 and end from
				// slot 12, and is measured in life fractions or seconds depending on
				// m_bProportionalOp.
				float start = startMin + (startMax - startMin) * random[11], end = endMin + (endMax - endMin) * random[12];
				float age = (c.Age - p.Born) / p.S[1];
				float time = op.B("m_bProportionalOp", true) ? age : c.Age - p.Born;
				if (time < start || time >= end) return true;
				V3 rateMin = V3.From(op["m_RateMin"]), rateMax = V3.From(op["m_RateMax"]);
				V3 frequencyMin = op.Has("m_FrequencyMin") ? V3.From(op["m_FrequencyMin"]) : new V3(1f, 1f, 1f), frequencyMax = op.Has("m_FrequencyMax") ? V3.From(op["m_FrequencyMax"]) : new V3(1f, 1f, 1f);
				// Rate components use random slots 3, 7 and 9, and frequency components use slots
				// 8, 12 and 15, so each particle keeps its own rate and frequency.
				V3 rate = new V3(rateMin.X + (rateMax.X - rateMin.X) * random[3], rateMin.Y + (rateMax.Y - rateMin.Y) * random[7], rateMin.Z + (rateMax.Z - rateMin.Z) * random[9]);
				V3 frequency = new V3(frequencyMin.X + (frequencyMax.X - frequencyMin.X) * random[8], frequencyMin.Y + (frequencyMax.Y - frequencyMin.Y) * random[12], frequencyMin.Z + (frequencyMax.Z - frequencyMin.Z) * random[15]);
				float mult = Inputs.Scalar(op["m_flOscMult"], c, 2f), add = Inputs.Scalar(op["m_flOscAdd"], c, 0.5f);
				// In proportional mode the phase follows the particle's normalised age: frequency
				// 1, age 0.25, mult 2 and add 0.5 give phase 1.0, so sin(π * 1.0) = 0. Otherwise
				// the phase follows the system age in seconds.
				V3 oscillation = op.B("m_bProportional", true) ? frequency * (age * mult) + new V3(add, add, add) : frequency * (mult * c.Age + add);
				// The sine output is multiplied by dt and the rate scale, so it adds a per-step
				// increment rather than setting an absolute value.
				V3 value = V3.Mul(rate, new V3((float)Math.Sin(Math.PI * oscillation.X), (float)Math.Sin(Math.PI * oscillation.Y), (float)Math.Sin(Math.PI * oscillation.Z))) * (dt * Inputs.Scalar(op["m_flRateScale"], c, 1f));
				int field = op.I("m_nField");
				p.V[field] += value;
				// Colour results are clamped per channel after the increment.
				if (field == 6) p.V[field] = new V3(Saturate(p.V[field].X), Saturate(p.V[field].Y), Saturate(p.V[field].Z));
				// With m_bOffset the previous position moves too, so the oscillation shifts the
				// particle without adding velocity.
				if (field == 0 && op.B("m_bOffset", false)) p.V[2] += value;
				return true;
			// Edge-triggered events with hysteresis. The rising event fires once when the input
			// reaches the rising edge and cannot fire again until the input drops to the falling
			// edge, which re-arms it. The flag is kept per particle and per operator.
			case "C_OP_SetUserEvent":
				float signal = Inputs.Scalar(op["m_flInput"], c), rising = Inputs.Scalar(op["m_flRisingEdge"], c), falling = Inputs.Scalar(op["m_flFallingEdge"], c);
				bool raised = p.RaisedUserEvents.Contains(op);
				if (signal >= rising && !raised) {
					p.RaisedUserEvents.Add(op);
					Events.Add(new ParticleEvent(op.S("m_nRisingEventType", "PARTICLE_EVENT_TYPE_MASK_USER_1"), p));
				} else if (signal <= falling && raised) {
					p.RaisedUserEvents.Remove(op);
					// The falling event defaults to none, in which case re-arming happens
					// silently.
					string kind = op.S("m_nFallingEventType", "PARTICLE_EVENT_TYPE_MASK_NONE");
					if (kind != "PARTICLE_EVENT_TYPE_MASK_NONE") Events.Add(new ParticleEvent(kind, p));
				}
				return true;
			default: return OperateSnapshots(op, dt);
			}
		}

		/// <summary>
		/// Applies every enabled constraint to all particles. It runs with no current particle, so
		/// constraint inputs are evaluated for the system as a whole.
		/// </summary>
		void ApplyConstraints() {
			InputContext c = Context; c.Particle = null;
			foreach (Data op in Definition["m_Constraints"].Items) {
				if (!Enabled(op)) continue;
				if (op.S("_class") == "C_OP_RopeSpringConstraint") { ApplyRopeConstraint(op); continue; }
				// The centre is the offset alone with m_bGlobalCenter, otherwise the offset taken
				// through the control point's frame.
				if (op.S("_class") != "C_OP_ConstrainDistance") throw Unsupported(op); V3 offset = Inputs.Vector(op["m_CenterOffset"], c, new V3()); V3 center = op.B("m_bGlobalCenter", false) ? offset : c.Transform(op.I("m_nControlPointNumber", 0)).Point(offset);
				// A negative maximum distance means no upper limit.
				float minimum = Inputs.Scalar(op["m_fMinDistance"], c), maximum = Inputs.Scalar(op["m_fMaxDistance"], c, 100f); if (maximum < 0f) maximum = float.MaxValue;
				float minimumSquared = minimum * minimum, maximumSquared = maximum * maximum;
				// Particles are visited in groups of up to four. A group is skipped whole when
				// none of its particles lies outside the min..max shell.
				for (int index = 0; index < Particles.Count; ) {
					int count = Math.Min(4, Particles.Count - index); bool outside = false, zero = false; var vectors = new V3[count];
					for (int lane = 0; lane < count; lane++) {
						V3 value = Particles[index + lane].V[0] - center; vectors[lane] = value; float distanceSquared = V3.Dot(value, value);
						outside |= distanceSquared < minimumSquared || distanceSquared > maximumSquared; zero |= distanceSquared <= 0f;
					}
					if (!outside) { index += 4; continue; }
					// Random repositioning applies only when a minimum distance is set and some
					// particle in the group sits exactly on the centre. Each lane receives an
					// offset of up to ±0.001 per axis, drawn axis by axis across the lanes.
					bool randomReposition = minimum > 0f && zero; var epsilon = new V3[count];
					if (randomReposition) for (int axis = 0; axis < 3; axis++) for (int lane = 0; lane < count; lane++) {
						float value = (float)(c.Random.NextDouble() * 0.002 - 0.001); V3 current = epsilon[lane];
						epsilon[lane] = axis == 0 ? new V3(value, current.Y, current.Z) : axis == 1 ? new V3(current.X, value, current.Z) : new V3(current.X, current.Y, value);
					}
					for (int lane = 0; lane < count; lane++) {
						V3 value = vectors[lane]; float distanceSquared = V3.Dot(value, value);
						bool outsideOne = distanceSquared < minimumSquared || distanceSquared > maximumSquared;
						// Particles inside the shell are left alone unless the group repositions
						// randomly; in that case they are written back at their own offset.
						if (!outsideOne && !randomReposition) continue;
						// Too close with a positive minimum goes out to the minimum; every other
						// out-of-shell particle comes in to the maximum.
						float distance = minimum > 0f && distanceSquared < minimumSquared ? minimum : maximum;
						// With random repositioning, a particle at the centre takes the random
						// nudge; the others keep their own offset.
						if (randomReposition && distanceSquared <= 0f) value = epsilon[lane];
						float length = value.Length; if (length <= 0f) continue;
						// Outside particles are scaled radially onto the limit. With centre at the
						// origin and max 100, a particle at (200, 0, 0) moves to (100, 0, 0).
						Particles[index + lane].V[0] = center + (outsideOne ? value * (distance / length) : value);
					}
					index += 4;
				}
			}
		}

		/// <summary>
		/// Updates one control point's position and frame outside Step. When a frame for it is
		/// stored from an earlier Step, particles locked to it are carried along, rotated as well
		/// when the lock includes rotation.
		/// </summary>
		public void RefreshControlPointPresentation(int index, Frame frame, bool anchorSpawnedClouds = false) {
			Frame previous = default(Frame); bool hadPrevious = started && previousControlFrames.TryGetValue(index, out previous);
			Context.ControlPoints[index] = frame.Position; Context.ControlFrames[index] = frame;
			if (!hadPrevious) return;
			bool locked = false, rotate = false;
			// Locking comes from the first enabled C_OP_PositionLock on this control point, and
			// follows that operator's m_bLockRot.
			foreach (Data op in Definition["m_Operators"].Items) if (Enabled(op) && op.S("_class") == "C_OP_PositionLock" && op["m_TransformInput"].I("m_nControlPoint", 0) == index) { locked = true; rotate = op.B("m_bLockRot", false); break; }
			// With anchorSpawnedClouds set, particles are also moved when a sphere initializer
			// spawns from this control point. That case uses translation only.
			if (!locked && anchorSpawnedClouds) foreach (Data source in Definition["m_Initializers"].Items) if (Enabled(source) && source.S("_class") == "C_INIT_CreateWithinSphereTransform" && source["m_TransformInput"].I("m_nControlPoint", 0) == index) { locked = true; break; }
			if (locked) foreach (Particle p in Particles) {
				// For rotation, both positions are expressed in the old frame's local coordinates
				// and placed back through the new frame, so the implied velocity turns with the
				// control point.
				if (rotate) { p.V[0] = frame.Point(previous.InversePoint(p.V[0])); p.V[2] = frame.Point(previous.InversePoint(p.V[2])); }
				else { V3 delta = frame.Position - previous.Position; p.V[0] += delta; p.V[2] += delta; }
			}
			// The stored previous values are updated to this frame. The next Step's position lock
			// therefore measures movement from here and does not repeat the shift.
			previousControlPoints[index] = frame.Position; previousControlFrames[index] = frame;
		}

		/// <summary>
		/// Handles normal alignment and particle-count remapping. It returns false for any other
		/// class so the initializer chain can report it unsupported.
		/// </summary>
		bool InitializeGun(Data op) {
			InputContext c = Context; Particle p = c.Particle;
			switch (op.S("_class")) {
			case "C_INIT_NormalAlignToCP": {
				string axis = op.S("m_nControlPointAxis", "PARTICLE_CP_AXIS_X");
				// The named axis picks a unit vector; an unknown axis name is refused.
				V3 local = axis == "PARTICLE_CP_AXIS_X" ? new V3(1f, 0f, 0f) : axis == "PARTICLE_CP_AXIS_Y" ? new V3(0f, 1f, 0f) : axis == "PARTICLE_CP_AXIS_Z" ? new V3(0f, 0f, 1f) : axis == "PARTICLE_CP_AXIS_NEGATIVE_X" ? new V3(-1f, 0f, 0f) : axis == "PARTICLE_CP_AXIS_NEGATIVE_Y" ? new V3(0f, -1f, 0f) : axis == "PARTICLE_CP_AXIS_NEGATIVE_Z" ? new V3(0f, 0f, -1f) : throw Unsupported(op);
				// The normal (V[21]) is that axis rotated into the control point's frame.
				p.V[21] = c.Transform(op["m_transformInput"].I("m_nControlPoint", 0)).Direction(local); return true; }
			case "C_INIT_RemapParticleCountToScalar": {
				// Inverted or control-point-scaled count remaps are refused.
				if (op.B("m_bInvert", false) || op.I("m_nScaleControlPoint", -1) >= 0) throw new NotSupportedException("Authored count remap CP/inversion needs batch bounds adapter");
				int count = remapCounts.TryGetValue(op, out int current) ? current : 0; float minimum = op.F("m_nInputMin"), maximum = op.F("m_nInputMax", 10f);
				// With an active range, once the count passes the maximum the initializer returns
				// before the counter advances, so the counter stays there and nothing more is
				// written.
				if (op.B("m_bActiveRange", false) && count > maximum) return true;
				if (!op.B("m_bActiveRange", false) || minimum <= count && count <= maximum) {
					// The ratio is linear in the count: with input 0..10, the sixth particle
					// (count 5) gets 0.5. Equal bounds make a step at the minimum.
					float ratio = minimum == maximum ? count < minimum ? 0 : 1 : Saturate((count - minimum) / (maximum - minimum));
					// A bias other than 0.5 bends the curve. Bias 0.25 turns a ratio of 0.5 into
					// 0.5 / (0.5 * 2 + 1) = 0.25.
					float bias = op.F("m_flRemapBias", 0.5f); if (bias != 0.5f) ratio = bias <= 0f ? 0 : bias >= 1f ? 1 : ratio / ((1f - ratio) * (1f / bias - 2f) + 1f);
					float mapped = op.F("m_flOutputMin") + (op.F("m_flOutputMax", 1f) - op.F("m_flOutputMin")) * ratio;
					int field = op.I("m_nFieldOutput", 3);
					// m_bScaleInitialRange multiplies the existing value; otherwise the mapped
					// value goes through the set method.
					p.S[field] = op.B("m_bScaleInitialRange", false) ? p.S[field] * mapped : Inputs.Set(mapped, p.S[field], p.S[field], c.Step, op.S("m_nSetMethod", "PARTICLE_SET_REPLACE_VALUE"));
				}
				count++;
				// With wrap and max 10, the counter resets to 0 after the eleventh particle, so
				// the ramp repeats.
				if (op.B("m_bWrap", false) && count > maximum) count = 0;
				remapCounts[op] = count;
				return true; }
			}
			return false;
		}

		/// <summary>
		/// Handles distance-to-transform remapping, fade-and-kill and linear scalar ramps, and
		/// returns false for any other class. Age and life are read before the switch, so every
		/// case sees the same values.
		/// </summary>
		bool OperateGun(Data op, float dt) {
			InputContext c = Context; Particle p = c.Particle; float age = c.Age - p.Born, life = p.S[1];
			switch (op.S("_class")) {
			case "C_OP_DistanceToTransform":
				// Line-of-sight tracing and active-range variants are refused.
				if (op.B("m_bLOS", false) || op.B("m_bActiveRange", false))
					throw new NotSupportedException("Authored distance trace/active-range requires block collision adapter");
				// Distance is measured from the particle to the start control point, with each
				// axis scaled by m_vecComponentScale first, so a zero component ignores that axis.
				V3 distanceVector = V3.Mul(p.V[0] - c.CP(op["m_TransformStart"].I("m_nControlPoint", 0)), Inputs.Vector(op["m_vecComponentScale"], c, new V3(1f, 1f, 1f)));
				float minimum = Inputs.Scalar(op["m_flInputMin"], c), maximum = Inputs.Scalar(op["m_flInputMax"], c, 128f);
				float distance = distanceVector.Length;
				// The ratio is linear in distance: with a range of 0..128, a distance of 64 gives 0.5.
				float ratio = minimum == maximum ? distance < minimum ? 0 : 1 : Saturate((distance - minimum) / (maximum - minimum));
				int field = op.I("m_nFieldOutput", 3);
				float outputMin = Inputs.Scalar(op["m_flOutputMin"], c), outputMax = Inputs.Scalar(op["m_flOutputMax"], c, 1f);
				// For alpha fields (7 and 16) the output bounds are clamped before the remap.
				if (field == 7 || field == 16) { outputMin = Saturate(outputMin); outputMax = Saturate(outputMax); }
				float value = Inputs.Set(outputMin + (outputMax - outputMin) * ratio, p.InitialS[field], p.S[field], dt, op.S("m_nSetMethod", "PARTICLE_SET_REPLACE_VALUE"));
				// In additive mode the set result is added to the current value instead of
				// replacing it.
				p.S[field] = value + (op.B("m_bAdditive", false) ? p.S[field] : 0f); return true;
			case "C_OP_FadeAndKill":
				// A particle past its lifespan is marked dead by setting S[1] to -1; Step removes
				// it at the end.
				if (life < age) { p.S[1] = -1f; return true; }
				float fadeInStart = op.F("m_flStartFadeInTime"), fadeInEnd = Math.Max(fadeInStart, op.F("m_flEndFadeInTime", 0.5f)), fadeOutStart = op.F("m_flStartFadeOutTime", 0.5f), fadeOutEnd = Math.Max(fadeOutStart, op.F("m_flEndFadeOutTime", 1f));
				// If the fade-in bounds come after the fade-out bounds they are swapped, which
				// keeps the two windows ordered.
				if (fadeInStart > fadeOutStart) { (fadeInStart, fadeOutStart) = (fadeOutStart, fadeInStart); }
				if (fadeInEnd > fadeOutEnd) { (fadeInEnd, fadeOutEnd) = (fadeOutEnd, fadeInEnd); }
				float when = life > 0f ? age / life : 0f;
				// Fade-out is checked before fade-in, so it wins where the windows overlap. Alpha
				// is the initial alpha scaled from 1 toward m_flEndAlpha along a smoothstep;
				// halfway through, with end alpha 0, that is half the initial alpha.
				if (when >= fadeOutStart && when < fadeOutEnd) p.S[7] = p.InitialS[7] * (1f + Smooth((when - fadeOutStart) / (fadeOutEnd - fadeOutStart)) * (op.F("m_flEndAlpha") - 1f));
				else if (when >= fadeInStart && when < fadeInEnd) { float start = op.F("m_flStartAlpha", 1f); p.S[7] = p.InitialS[7] * (start + Smooth((when - fadeInStart) / (fadeInEnd - fadeInStart)) * (1f - start)); }
				return true;
			case "C_OP_RampScalarLinear":
				if (p.S[1] <= 0f) return true;
				var random = OscillationRandom(op);
				float start2 = op.F("m_flStartTime_min") + (op.F("m_flStartTime_max") - op.F("m_flStartTime_min")) * random[11], end = op.F("m_flEndTime_min", 1f) + (op.F("m_flEndTime_max", 1f) - op.F("m_flEndTime_min", 1f)) * random[12];
				bool proportional = op.B("m_bProportionalOp", true);
				// The random time window is enforced only when it differs from the default 0..1 or
				// the ramp runs in seconds. Otherwise the ramp applies for the whole life.
				bool limited = op.F("m_flStartTime_min", 0f) != 0f || op.F("m_flStartTime_max", 0f) != 0f || op.F("m_flEndTime_min", 1f) != 1f || op.F("m_flEndTime_max", 1f) != 1f || !proportional;
				float time = proportional ? age / life : age;
				if (limited && (time < start2 || time >= end)) return true;
				int field2 = op.I("m_nField", 3);
				// The per-second rate is picked from the min..max range with random slot 0 and
				// scaled by dt.
				float value2 = p.S[field2] + (op.F("m_RateMin", 0f) + (op.F("m_RateMax", 0f) - op.F("m_RateMin", 0f)) * random[0]) * dt;
				// Alpha fields are clamped to 0..1, radius (field 3) is kept non-negative, and
				// other fields are unbounded.
				p.S[field2] = field2 == 7 || field2 == 16 ? Saturate(value2) : field2 == 3 ? Math.Max(0f, value2) : value2;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Random point inside the unit ball by rejection sampling. Unlike the sphere initializer's
		/// loop, a zero vector is accepted.
		/// </summary>
		V3 Ball() {
			V3 value;
			do value = RandomVector(new V3(-1f, -1f, -1f), new V3(1f, 1f, 1f)); while (value.Length > 1f);
			return value;
		}

		/// <summary>
		/// A zero-radius, disconnected row with generation -1. Pairs involving it are never
		/// subdivided, so it splits the rows into separate strips.
		/// </summary>
		static BoltRow Separator(V3 position, float uv) { return new BoltRow(position, 0f, false, uv, -1); }

		sealed class BoltRow { public V3 Position; public float Radius, UV; public bool Connected; public int Generation;
			public BoltRow(V3 position, float radius, bool connected, float uv, int generation) { Position = position; Radius = radius; Connected = connected; UV = uv; Generation = generation; } }
		/// <summary>
		/// Next starts at float.MinValue so the first call always builds a bolt. Pool stays -1
		/// until the first build fixes the row count.
		/// </summary>
		sealed class BoltState { public float Next = float.MinValue; public int Pool = -1; }

		/// <summary>
		/// Builds a lightning bolt as rows of position, radius, connection flag and UV, then stores
		/// them as a snapshot on a control point. Subdivision and branching are randomised, and the
		/// result can be rebuilt on a timer.
		/// </summary>
		internal bool GenerateLightning(Data op) {
			if (op.S("_class") != "C_OP_LightningSnapshotGenerator") return false;
			InputContext c = Context;
			if (!bolts.TryGetValue(op, out BoltState state)) { state = new BoltState(); bolts.Add(op, state); }
			// Between rebuilds the call still reports itself handled.
			if (c.Age <= state.Next) return true;
			// A negative recalc rate builds the bolt once and never again.
			float recalc = Inputs.Scalar(op["m_flRecalcRate"], c, -1f); state.Next = recalc >= 0f ? c.Age + recalc : float.MaxValue;
			// Segments (clamped to 0..8) is the number of subdivision passes, and the offset is
			// the jitter size of the first pass.
			float segments = Inputs.Clamp(Inputs.Scalar(op["m_flSegments"], c, 4f), 0f, 8f), offset = Inputs.Scalar(op["m_flOffset"], c, 32f);
			float decay = Inputs.Scalar(op["m_flOffsetDecay"], c, 0.5f), split = Inputs.Clamp(Inputs.Scalar(op["m_flSplitRate"], c, 0.25f), 0f, 0.25f);
			float recursion = Inputs.Clamp(Inputs.Scalar(op["m_flRecursionSplitScale"], c, 1f), 0f, 10f), distance = Inputs.Clamp(Inputs.Scalar(op["m_flBranchDistanceScale"], c, 1f), 0.0001f, 100f);
			float branchOffset = Inputs.Clamp(Inputs.Scalar(op["m_flBranchOffsetScale"], c, 1f), 0f, 100f), uvScale = Inputs.Scalar(op["m_flUVScale"], c, 100f);
			float twist = Inputs.Scalar(op["m_flBranchTwist"], c, 0.5f), uvStart = Inputs.Scalar(op["m_flUVOffset"], c, 0f), uvEnd = uvStart + uvScale;
			V3 start = c.CP(op.I("m_nCPStartPnt", 0)), end = c.CP(op.I("m_nCPEndPnt", 1));
			float startRadius = Inputs.Scalar(op["m_flRadiusStart"], c, 10f), endRadius = Inputs.Scalar(op["m_flRadiusEnd"], c), pool = Inputs.Scalar(op["m_flDedicatedPool"], c, -1f);
			// The starting rows are one connected start-end pair followed by two separators.
			var rows = new List<BoltRow> { new BoltRow(start, startRadius, true, uvStart, 1), new BoltRow(end, endRadius, true, uvEnd, 1), Separator(end, uvEnd), Separator(end, uvEnd) };
			for (int iteration = 0; iteration < segments; iteration++) {
				// Each pass inserts a jittered midpoint between every connected neighbouring pair,
				// and may add a branch at the end of the list.
				for (int index = 0; index + 1 < rows.Count; index++) {
					var a = rows[index]; var b = rows[index + 1]; if (!a.Connected || !b.Connected) continue;
					// Generation counts branching depth. With m_bScaleBranchDistance, deeper
					// branches get a smaller offset of offset / (distance * generation).
					int generation = a.Generation; float radiusOffset = op.B("m_bScaleBranchDistance", false) ? offset / (distance * generation) : offset;
					V3 normal = (b.Position - a.Position).Normalized; if (normal.Length < 0.0000001f) normal = new V3(0f, 0f, 1f);
					// The binormal is perpendicular to the segment and to the start row's own
					// position vector.
					V3 binormal = V3.Cross(normal, a.Position).Normalized;
					V3 ball = Ball();
					float scale = RandomBetween(-radiusOffset, radiusOffset) / generation;
					// The midpoint moves by a random ball offset and a random amount along the
					// binormal; the binormal part shrinks with generation.
					V3 position = (a.Position + b.Position) * .5f + ball * radiusOffset * .5f + binormal * scale * .5f;
					var added = new BoltRow(position, (a.Radius + b.Radius) * .5f, true, (a.UV + b.UV) * .5f, generation);
					// The midpoint takes the average radius and UV of its neighbours and inherits
					// the start row's generation.
					rows.Insert(index + 1, added);
					float scaled = recursion == 1f ? 1f : (1f - generation / segments) * recursion;
					// Branch chance is the split rate (at most 0.25) times the recursion factor
					// over the generation. With split 0.25, recursion 1 and generation 1, about
					// one pair in four branches.
					if (split * scaled / generation > c.Random.NextDouble()) {
						int next = generation + 1; float bias = op.B("m_bScaleBranchOffset", false) ? next * branchOffset : 1f;
						ball = Ball();
						// The branch length averages 0.1875 times the distance from the new row to
						// the end point and 0.75 times the length of the first link.
						float distanceToEnd = (((added.Position - (((added.Position - end) * .75f) + end)).Length * .75f) + ((rows[0].Position - rows[1].Position).Length * .75f)) * .5f;
						normal = (added.Position - a.Position).Normalized; scale = RandomBetween(-radiusOffset, radiusOffset);
						// Endpoint-direction branches aim between the end point and the segment
						// direction by the twist factor. Other branches follow the segment
						// direction with twisted ball jitter.
						V3 tip = op.S("m_nBranchBehavior") == "PARTICLE_LIGHTNING_BRANCH_ENDPOINT_DIR" ? added.Position + V3.Lerp((end - added.Position).Normalized, normal, twist) * distanceToEnd + ball * scale * bias : added.Position + normal * distanceToEnd + ball * (twist * scale * bias);
						float uv = (added.UV + uvEnd) * .5f;
						// A branch is appended as its own two-row strip, from the new row to its
						// tip with the tip's radius 0, bracketed by separator pairs.
						rows.Add(Separator(added.Position, added.UV)); rows.Add(Separator(added.Position, added.UV));
						rows.Add(new BoltRow(added.Position, added.Radius, true, added.UV, next)); rows.Add(new BoltRow(tip, 0f, true, uv, next));
						rows.Add(Separator(tip, uv)); rows.Add(Separator(tip, uv));
					}
					// Skipping past the inserted row means each pair present before this point is
					// split once per pass. Rows a branch appends are reached later in the same
					// pass.
					index++;
					if (rows.Count > 1000000) throw new InvalidOperationException("Native lightning row limit exceeded");
				}
				// The jitter offset shrinks by the decay factor after every pass, so later
				// subdivisions wander less.
				offset *= decay;
			}
			// The pool is fixed on the first build, from m_flDedicatedPool when it is positive and
			// otherwise from that build's row count. Shorter later builds are padded with
			// separators so the snapshot keeps its size.
			if (state.Pool < 0) state.Pool = (int)pool > 0 ? (int)pool : rows.Count;
			while (rows.Count < state.Pool) rows.Add(Separator(end, 0f));
			var points = new List<Data>();
			// Output is truncated to the particle cap.
			for (int index = 0; index < Math.Min(rows.Count, maximum); index++) {
				BoltRow row = rows[index];
				// Each row becomes a point with position, radius, alpha2 (1 when connected, 0 for
				// separators) and UV in scratch_float. These are the columns the snapshot
				// initializers read.
				points.Add(new Data(new Dictionary<string, Data> {{"position", VecData(row.Position)}, {"radius", new Data((double)row.Radius)}, {"alpha2", new Data(row.Connected ? 1.0 : 0.0)}, {"scratch_float", new Data((double)row.UV)}}));
			}
			// The bolt replaces whatever snapshot that control point held.
			c.Snapshots[op.I("m_nCPSnapshot", 0)] = new Data(new Dictionary<string, Data> {{"points", new Data(points)}});
			return true;
		}

		static V3 One() { return new V3(1f, 1f, 1f); }
		/// <summary>
		/// Clamped linear remap. When a equals b it becomes a ramp of width one starting at a: with
		/// a = b = 5, x = 5.5 gives the midpoint of lo..hi.
		/// </summary>
		static float Remap(float x, float a, float b, float lo, float hi) { float t = a == b ? Inputs.Clamp(x - a, 0f, 1f) : Inputs.Clamp((x - a) / (b - a), 0f, 1f); return lo + (hi - lo) * t; }
		/// <summary>
		/// Rotates a vector about an arbitrary axis using Rodrigues' formula. The axis is
		/// normalised first and the angle is in radians.
		/// </summary>
		public static V3 RotateAxis(V3 value, V3 axis, float angle) {
			axis = axis.Normalized; float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
			return value * c + V3.Cross(axis, value) * s + axis * (V3.Dot(axis, value) * (1f - c));
		}
		/// <summary>
		/// Applies roll about X, then pitch about Y, then yaw about Z, all in radians.
		/// </summary>
		public static V3 RotateEuler(V3 value, float pitch, float yaw, float roll) { value = RotateAxis(value, new V3(1f, 0f, 0f), roll); value = RotateAxis(value, new V3(0f, 1f, 0f), pitch); return RotateAxis(value, new V3(0f, 0f, 1f), yaw); }
		/// <summary>
		/// Extracts (pitch, yaw, roll) in radians from a frame: pitch and yaw from the forward
		/// vector, roll from the Z components of left and up. The result is the inverse of
		/// RotateEuler's ordering.
		/// </summary>
		static V3 Euler(Frame frame) { return new V3((float)Math.Atan2(-frame.Forward.Z, Math.Sqrt(frame.Forward.X * frame.Forward.X + frame.Forward.Y * frame.Forward.Y)), (float)Math.Atan2(frame.Forward.Y, frame.Forward.X), (float)Math.Atan2(frame.Left.Z, frame.Up.Z)); }

		/// <summary>
		/// Handles box, normal, velocity, warp, distance and orientation initializers; other
		/// classes continue to the model initializer chain. Velocity initializers here lower V[2]
		/// rather than storing a velocity.
		/// </summary>
		bool InitializeMath(Data op) {
			InputContext c = Context; Particle p = c.Particle;
			switch (op.S("_class")) {
			case "C_INIT_CreateWithinBox": {
				V3 min = Inputs.Vector(op["m_vecMin"], c), max = Inputs.Vector(op["m_vecMax"], c);
				V3 value = RandomVector(min, max);
				Frame frame = c.Transform(op.I("m_nControlPointNumber", 0));
				// A local-space box is placed through the control point's frame; otherwise it is
				// an axis-aligned offset from the control point.
				p.V[0] = p.V[2] = op.B("m_bLocalSpace", false) ? frame.Point(value) : frame.Position + value;
				return true; }
			case "C_INIT_NormalOffset": {
				V3 value = RandomVector(V3.From(op["m_OffsetMin"]), V3.From(op["m_OffsetMax"]));
				if (op.B("m_bLocalCoords", false)) { Frame frame = c.Transform(op.I("m_nControlPointNumber", 0)); value = frame.Direction(value); }
				p.V[21] += value;
				// The offset is added to the existing normal, and normalising afterwards keeps
				// only the new direction.
				if (op.B("m_bNormalize", false)) p.V[21] = p.V[21].Normalized;
				return true; }
			case "C_INIT_VelocityRandom": {
				Frame frame = c.Transform(op.I("m_nControlPointNumber", 0));
				V3 value = frame.Direction(RandomVector(Inputs.Vector(op["m_LocalCoordinateSystemSpeedMin"], c), Inputs.Vector(op["m_LocalCoordinateSystemSpeedMax"], c)));
				float minSpeed = Inputs.Scalar(op["m_fSpeedMin"], c), maxSpeed = Inputs.Scalar(op["m_fSpeedMax"], c);
				// When either speed bound is non-zero, a random direction at a random speed in
				// that range is added to the local-space velocity.
				if (minSpeed != 0f || maxSpeed != 0f) { V3 random; do { random = RandomVector(new V3(-1f, -1f, -1f), One()); } while (random.Length > 1f || random.Length < 0.0000001f); value += random.Normalized * RandomBetween(minSpeed, maxSpeed); }
				// Velocity is encoded by pulling the previous position back one previous step, or
				// by the raw value with m_bIgnoreDT.
				p.V[2] -= value * (op.B("m_bIgnoreDT", false) ? 1f : previousStep);
				return true; }
			case "C_INIT_InheritVelocity": {
				int controlPoint = op.I("m_nControlPointNumber", 0);
				if (previousControlPoints.TryGetValue(controlPoint, out V3 previousControlPoint)) {
					// The control point's movement this step is rescaled to the previous step's
					// length. A 2-unit move over 1/60 s with a previous step of 1/120 s becomes 1
					// unit.
					V3 movement = (c.CP(controlPoint) - previousControlPoint) * (previousStep / c.Step);
					// Movement of 100 units or more after rescaling adds nothing.
					if (movement.Length < 100f) p.V[2] -= movement * op.F("m_flVelocityScale", 1f);
				}
				return true; }
			case "C_INIT_InitialVelocityNoise": {
				V3 noiseInput = (p.V[0] + Inputs.Vector(op["m_vecOffsetLoc"], c)) * Inputs.Scalar(op["m_flNoiseScaleLoc"], c, .01f);
				float animationTime = (p.Born + Inputs.Scalar(op["m_flOffset"], c)) * Inputs.Scalar(op["m_flNoiseScale"], c, 1f);
				noiseInput += new V3(animationTime, animationTime, animationTime);
				// Three samples at widely separated fixed offsets give each axis its own noise.
				V3 noise = new V3(NativeNoise.Scalar(noiseInput), NativeNoise.Scalar(noiseInput + new V3(100000.5f, 300000.25f, 9000001)), NativeNoise.Scalar(noiseInput + new V3(110000.25f, 310000.75f, 9100000)));
				V3 min = Inputs.Vector(op["m_vecOutputMin"], c), max = Inputs.Vector(op["m_vecOutputMax"], c, One());
				V3 absolute = V3.From(op["m_vecAbsVal"]), inverted = V3.From(op["m_vecAbsValInv"]);
				var mapped = new float[3]; bool any = inverted.Length != 0f;
				for (int axis = 0; axis < 3; axis++) {
					float signal = absolute[axis] != 0f ? Math.Abs(noise[axis]) : noise[axis];
					// When any axis has an inversion flag, inverted axes become 1 - signal and all
					// the others become -signal.
					if (any) signal = inverted[axis] != 0f ? 1f - signal : -signal;
					float weight = absolute[axis] != 0f ? 1f : .5f;
					mapped[axis] = signal * (max[axis] - min[axis]) * weight + min[axis] + (max[axis] - min[axis]) * (1f - weight);
				}
				V3 value = new V3(mapped[0], mapped[1], mapped[2]);
				if (op.Has("m_TransformInput")) { Frame frame = c.Transform(op["m_TransformInput"].I("m_nControlPoint", 0)); value = frame.Direction(value); }
				// The ignore-dt flag is read with a lower-case "t" here, unlike in the velocity
				// initializer above.
				p.V[2] -= value * (op.B("m_bIgnoreDt", false) ? 1f : previousStep);
				return true; }
			case "C_INIT_PositionWarp":
			case "C_INIT_PositionWarpScalar": {
				V3 min = Inputs.Vector(op["m_vecWarpMin"], c, One()), max = Inputs.Vector(op["m_vecWarpMax"], c, One());
				// Inverting swaps the warp bounds before any scaling.
				if (op.B("m_bInvertWarp", false)) (min, max) = (max, min);
				int controlPoint = op.I("m_nScaleControlPointNumber", -1);
				// A scale control point multiplies both bounds per axis by its position.
				if (controlPoint >= 0) { min = V3.Mul(min, c.CP(controlPoint)); max = V3.Mul(max, c.CP(controlPoint)); }
				// The scalar variant lerps by its input value. A non-zero warp time lerps over a
				// window of particle Id or birth time. Otherwise each axis is picked at random
				// between the bounds.
				V3 factor = op.S("_class") == "C_INIT_PositionWarpScalar" ? V3.Lerp(min, max, Inputs.Scalar(op["m_InputValue"], c)) : op.F("m_flWarpTime") != 0f ? V3.Lerp(min, max, Remap(op.B("m_bUseCount", false) ? p.Id : p.Born, op.F("m_flWarpStartTime"), op.F("m_flWarpStartTime") + op.F("m_flWarpTime"), 0f, 1f)) : RandomVector(min, max);
				Frame frame = c.Transform(op.I("m_nControlPointNumber", 0));
				// Warping happens in the control point's local coordinates, so the frame's
				// position stays fixed and distances from it scale per axis.
				p.V[0] = frame.Point(V3.Mul(frame.InversePoint(p.V[0]), factor));
				// The previous position is warped as well and then scaled by m_flPrevPosScale in
				// local space, which also changes the implied velocity.
				p.V[2] = frame.Point(V3.Mul(frame.InversePoint(p.V[2]), factor) * op.F("m_flPrevPosScale", 1f));
				int component = op.I("m_nRadiusComponent", -1);
				// An optional component of the warp factor also scales the radius.
				if (component >= 0) p.S[3] *= factor[component];
				return true; }
			case "C_INIT_DistanceToCPInit": {
				if (op.B("m_bLOS", false)) throw new NotSupportedException("Source line-of-sight trace must be bound to the game world");
				// Distance from the start control point to the particle, with each axis optionally
				// scaled first.
				float distance = V3.Mul(c.CP(op.I("m_nStartCP", 0)) - p.V[0], op.Has("m_vecDistanceScale") ? V3.From(op["m_vecDistanceScale"]) : One()).Length;
				float inputMin = Inputs.Scalar(op["m_flInputMin"], c), inputMax = Inputs.Scalar(op["m_flInputMax"], c, 128f);
				// With an active range, particles outside the input bounds keep their current
				// value.
				if (op.B("m_bActiveRange", false) && (distance < inputMin || distance > inputMax)) return true;
				float ratio = Remap(distance, inputMin, inputMax, 0f, 1f), bias = op.F("m_flRemapBias", 0.5f);
				// Same bias curve as the count remap: bias 0.25 turns a ratio of 0.5 into 0.25.
				if (bias != 0.5f) ratio = bias <= 0f ? 0f : bias >= 1f ? 1f : ratio / ((1f - ratio) * (1f / bias - 2f) + 1f);
				float value = Inputs.Scalar(op["m_flOutputMin"], c) + (Inputs.Scalar(op["m_flOutputMax"], c, 1f) - Inputs.Scalar(op["m_flOutputMin"], c)) * ratio;
				int field = op.I("m_nFieldOutput", 3);
				p.S[field] = Inputs.Set(value, p.S[field], p.S[field], c.Step, op.S("m_nSetMethod", "PARTICLE_SET_REPLACE_VALUE"));
				return true; }
			case "C_INIT_RemapTransformOrientationToRotations":
			case "C_OP_RemapTransformOrientationToRotations": {
				Frame frame = c.Transform(op["m_TransformInput"].I("m_nControlPoint", 0));
				// The authored rotation is in degrees and is converted to radians here.
				V3 degrees = V3.From(op["m_vecRotation"]) * (float)(Math.PI / 180.0);
				V3 rotation;
				// Quaternion mode rotates the basis vectors by the authored rotation inside the
				// control point's frame and then extracts angles. Otherwise the rotation is added
				// to the frame's extracted angles.
				if (op.B("m_bUseQuat", false)) {
					Frame q = new Frame { Forward = frame.Direction(RotateEuler(new V3(1f, 0f, 0f), degrees.X, degrees.Y, degrees.Z)), Left = frame.Direction(RotateEuler(new V3(0f, 1f, 0f), degrees.X, degrees.Y, degrees.Z)), Up = frame.Direction(RotateEuler(new V3(0f, 0f, 1f), degrees.X, degrees.Y, degrees.Z)) };
					rotation = Euler(q);
				} else rotation = Euler(frame) + degrees;
				if (op.B("m_bWriteNormal", false)) p.V[21] = RotateEuler(new V3(1f, 0f, 0f), rotation.X, rotation.Y, rotation.Z);
				else { p.S[12] = rotation.Y; p.S[4] = rotation.Z; p.S[20] = rotation.X; }
				return true; }
			}
			return InitializeOnModel(op);
		}

		/// <summary>
		/// Handles vector expressions, velocity remaps, speed limits, axis rotation, normal
		/// locking, vector noise and spline ramps. Other classes continue to OperateAdditional.
		/// </summary>
		bool OperateMath(Data op, float dt) {
			InputContext c = Context; Particle p = c.Particle;
			switch (op.S("_class")) {
			case "C_OP_RemapTransformOrientationToRotations": return InitializeMath(op);
			case "C_OP_SetVectorAttributeToVectorExpression": VectorSet(op, false, op.I("m_nOutputField", 0), Expression(op, c)); return true;
			case "C_OP_RemapVelocityToVector": {
				int output = op.I("m_nFieldOutput", 0);
				// Writing the remapped velocity into a position field would break the position
				// pair, so outputs 0 and 2 are ignored.
				if (output == 0 || output == 2) return true;
				V3 delta = p.V[0] - p.V[2];
				if (op.B("m_bNormalize", false)) { if (delta.Length > 0f) p.V[output] = delta.Normalized * op.F("m_flScale", 1f); }
				else p.V[output] = delta * (op.F("m_flScale", 1f) / previousStep);
				return true; }
			case "C_OP_RemapSpeed": {
				// Speed is in units per second unless m_bIgnoreDelta leaves it as the per-step
				// distance.
				V3 delta = p.V[0] - p.V[2]; float speed = delta.Length / (op.B("m_bIgnoreDelta", false) ? 1f : dt);
				// Both input bounds are kept at 0.001 or more.
				float minimum = Math.Max(.001f, op.F("m_flInputMin", .001f)), maximum = Math.Max(.001f, op.F("m_flInputMax", 1f));
				int field = op.I("m_nFieldOutput", 3); float value = Remap(speed, minimum, maximum, op.F("m_flOutputMin"), op.F("m_flOutputMax", 1f));
				p.S[field] = Inputs.Set(value, p.InitialS[field], p.S[field], dt, op.S("m_nSetMethod", "PARTICLE_SET_REPLACE_VALUE")); return true; }
			case "C_OP_MaxVelocity": {
				// The velocity limits are converted to per-step distances by multiplying by dt.
				V3 delta = p.V[0] - p.V[2]; float speed = delta.Length; float min = Inputs.Scalar(op["m_flMinVelocity"], c) * dt, max = Inputs.Scalar(op["m_flMaxVelocity"], c) * dt;
				// A stationary particle with a minimum speed gets a small random delta (X and Y
				// within ±0.1, Z = 0.1 - X - Y) so it has a direction to push along.
				if (speed == 0f && min > 0f) { delta = RandomVector(new V3(-.1f, -.1f, 0f), new V3(.1f, .1f, 0f)); delta.Z = .1f - delta.X - delta.Y; speed = delta.Length; }
				float scale = speed > 0f && max < speed ? max / speed : 1f; if (speed < min && speed > 0f) scale = min / speed;
				// The limited step is reapplied from the previous position, so only the current
				// position moves.
				p.V[0] = p.V[2] + delta * scale; return true; }
			case "C_OP_MovementRotateParticleAroundAxis": {
				V3 axis = Inputs.Vector(op["m_vecRotAxis"], c, new V3(0f, 0f, 1f)).Normalized; Frame frame = c.Transform(op["m_TransformInput"].I("m_nControlPoint"));
				if (op.B("m_bLocalSpace", false)) axis = frame.Direction(axis);
				// The rate is in degrees per second. 180 at dt = 1/60 rotates π/60 radians this
				// step.
				float angle = Inputs.Scalar(op["m_flRotRate"], c, 180f) * (float)(Math.PI / 180.0) * dt;
				p.V[0] = frame.Position + RotateAxis(p.V[0] - frame.Position, axis, angle);
				// Both positions rotate about the control point, so the implied velocity turns
				// with the particle.
				p.V[2] = frame.Position + RotateAxis(p.V[2] - frame.Position, axis, angle); return true; }
			case "C_OP_NormalLock": {
				int control = op.I("m_nControlPointNumber", 0);
				// The normal is carried from the control point's previous frame to its current
				// one. The blend weight min(1, age / dt) only weakens it for a particle born
				// partway through this step.
				if (previousControlFrames.TryGetValue(control, out Frame oldFrame)) p.V[21] = V3.Lerp(p.V[21], c.Transform(control).Direction(oldFrame.InverseDirection(p.V[21])), Math.Min(1f, (c.Age - p.Born) / dt));
				return true; }
			case "C_OP_VectorNoise": {
				// Noise is sampled at the scaled position, shifted along X by system age times the
				// animation time scale.
				int field = op.I("m_nFieldOutput", 6); V3 noise = p.V[0] * op.F("m_fl4NoiseScale", 0.1f); noise.X += op.F("m_flNoiseAnimationTimeScale") * c.Age;
				V3 value = new V3(NativeNoise.Scalar(noise), NativeNoise.Scalar(noise + new V3(100000.5f, 300000.25f, 9000001f)), NativeNoise.Scalar(noise + new V3(210000.75f, 610001f, 18100000f)));
				V3 min = V3.From(op["m_vecOutputMin"]), max = op.Has("m_vecOutputMax") ? V3.From(op["m_vecOutputMax"]) : One(), range = (max - min) * .5f;
				// With range as half the span, a noise value of -1 maps to min and +1 to max.
				V3 result = V3.Mul(value, range) + range + min;
				// In additive mode the value is a per-second rate. For the position it moves V[2]
				// too, so no velocity is added.
				if (op.B("m_bAdditive", false)) { p.V[field] += result * dt; if (field == 0) p.V[2] += result * dt; }
				else p.V[field] = result;
				return true; }
			case "C_OP_RampScalarSpline": {
				var random = OscillationRandom(op);
				float start = op.F("m_flStartTime_min") + (op.F("m_flStartTime_max") - op.F("m_flStartTime_min")) * random[11], end = op.F("m_flEndTime_min", 1f) + (op.F("m_flEndTime_max", 1f) - op.F("m_flEndTime_min", 1f)) * random[12];
				// The random table is created before the lifespan check, so it exists even for
				// particles this operator skips.
				if (p.S[1] <= 0f) return true;
				float age = op.B("m_bProportionalOp", true) ? (c.Age - p.Born) / p.S[1] : c.Age - p.Born;
				// A bias of zero or less disables the ramp.
				if (age < start || age >= end || op.F("m_flBias", 0.5f) <= 0f) return true;
				// With ease-out the ratio rises to 1 at the middle of the window and falls back to
				// 0 at its end.
				float ratio = Inputs.Clamp((age - start) / (end - start + 1e-7f), 0f, 1f); if (op.B("m_bEaseOut", false)) ratio = (ratio > .5f ? 1f - ratio : ratio) * 2f;
				float bias = op.F("m_flBias", 0.5f); ratio = bias >= 1f ? 1f : ratio / ((1f - ratio) * (1f / bias - 2f) + 1f);
				// The biased ratio scales a per-second rate picked with random slot 0. The field
				// never drops below 0, and alpha fields stop at 1.
				int target = op.I("m_nField", 3); float delta = op.F("m_RateMin", 0f) + (op.F("m_RateMax", 0f) - op.F("m_RateMin", 0f)) * random[0]; p.S[target] = Math.Max(0f, p.S[target] + ratio * dt * delta);
				if (target == 7 || target == 16) p.S[target] = Math.Min(1f, p.S[target]); return true; }
			}
			return OperateAdditional(op, dt);
		}

		static Data VecData(V3 v) { return new Data(new List<Data> { new Data((double)v.X), new Data((double)v.Y), new Data((double)v.Z) }); }

		/// <summary>
		/// Spawns a particle on a model hitbox chosen from the bound hitbox set. It records a
		/// one-bone skin point so skinning operators can later follow the bone.
		/// </summary>
		bool InitializeOnModel(Data op) {
			// Other classes are tried as parent inheritance, sequential path and the remaining
			// initializers, in that order.
			if (op.S("_class") != "C_INIT_CreateOnModel") return InheritParent(op) || InitializePath(op) || InitializeGun(op);
			InputContext c = Context; Particle p = c.Particle;
			if (c.ModelBone == null || c.ModelHitboxes == null) throw new InvalidOperationException(Resource + ": original model hitboxes and bone transforms must be bound");
			if (op.B("m_bUseMesh", false) || op.B("m_bUseBones", false) || op.B("m_bEvenDistribution", false) || op.B("m_bScaleToVolume", false) || op.F("m_flBoneVelocity") != 0f) throw new NotSupportedException("Authored model sampling variant requires a separate native adapter");
			Data hitboxes = c.ModelHitboxes[op.S("m_HitboxSetName", "default")];
			if (hitboxes.Count == 0) throw new InvalidOperationException("Original hitbox set is empty");
			V3 scale = Inputs.Vector(op["m_vecHitBoxScale"], c, new V3(1f, 1f, 1f)), direction = Inputs.Vector(op["m_vecDirectionBias"], c);
			if (op.B("m_bLocalCoords", false)) direction = c.Transform(0).Direction(direction);
			// Any non-zero direction bias raises the force mode to at least 5, which means at
			// least six scored attempts.
			float shell = Inputs.Scalar(op["m_flShellSize"], c, 1f); int mode = op.I("m_nForceInModel"); if (Math.Abs(direction.X) >= .0001f || Math.Abs(direction.Y) >= .0001f || Math.Abs(direction.Z) >= .0001f) mode = Math.Max(mode, 5);
			// A hitbox index from a control point (its X) overrides m_nDesiredHitbox.
			int desiredHitbox = (int)Inputs.Scalar(op["m_nDesiredHitbox"], c, -1f); if (op.I("m_nHitboxValueFromControlPointIndex", -1) >= 0) desiredHitbox = (int)c.CP(op.I("m_nHitboxValueFromControlPointIndex")).X;
			// The sampling box in hitbox-fraction space is centred on 0.5. Scale 1 covers 0..1 and
			// scale 0.5 covers 0.25..0.75.
			V3 minimum = (new V3(1f, 1f, 1f) - scale) * .5f, maximum = (new V3(1f, 1f, 1f) + scale) * .5f;
			float best = -1e20f; Data selected = Data.Empty; V3 selectedBone = new V3(), selectedPosition = c.Position;
			// Makes one attempt more than the force mode, at least one. Attempts pick a random
			// hitbox unless a desired one is given, which is clamped to the last index.
			for (int attempt = 0; attempt <= Math.Max(mode, 0); attempt++) {
				int hitboxIndex = desiredHitbox >= 0 ? Math.Min(desiredHitbox, hitboxes.Count - 1) : c.Random.Next(hitboxes.Count);
				Data hitbox = hitboxes[hitboxIndex]; V3 inside = RandomVector(minimum, maximum);
				// With a shell size other than 1, one random axis is pinned to a face of the
				// sampling box and pushed inward by a random amount of up to half of scale times
				// shell.
				if (shell != 1f) { int axis = c.Random.Next(3), side = c.Random.Next(2) == 1 ? 1 : -1; float expansion = scale[axis] * shell * .5f * (float)c.Random.NextDouble(), boundary = (side >= 0 ? minimum[axis] : maximum[axis]) + expansion * side; inside = axis == 0 ? new V3(boundary, inside.Y, inside.Z) : axis == 1 ? new V3(inside.X, boundary, inside.Z) : new V3(inside.X, inside.Y, boundary); }
				V3 min = V3.From(hitbox["m_vMinBounds"]), max = V3.From(hitbox["m_vMaxBounds"]); float radius = hitbox.F("m_flShapeRadius");
				V3 paddedMin = min, paddedMax = max;
				int shape = hitbox.I("m_nShapeType");
				// Shape type 1 samples a cube of half-size radius around m_vMinBounds. Type 2
				// samples the box that spans both bounds, padded by the radius. Other types use
				// the bounds unchanged.
				if (shape == 1) { paddedMin = min - new V3(radius, radius, radius); paddedMax = min + new V3(radius, radius, radius); }
				else if (shape == 2) { paddedMin = new V3(Math.Min(min.X, max.X) - radius, Math.Min(min.Y, max.Y) - radius, Math.Min(min.Z, max.Z) - radius); paddedMax = new V3(Math.Max(min.X, max.X) + radius, Math.Max(min.Y, max.Y) + radius, Math.Max(min.Z, max.Z) + radius); }
				V3 local = paddedMin + V3.Mul(paddedMax - paddedMin, inside);
				V3 bone = c.ModelBone(hitbox.S("m_sBoneName")).Point(local);
				// From mode 2 up, attempts are scored by how far the point lies along the
				// direction bias, plus up to 72 units of random jitter. Below that every score is
				// the maximum, so the first attempt is kept.
				float score = mode > 1 ? V3.Dot(bone - c.Position, direction) + (float)c.Random.NextDouble() * 72f : float.MaxValue;
				// The winning attempt stores its hitbox index in S[14] and its fractional in-box
				// position in V[15].
				if (score > best) { best = score; selected = hitbox; selectedBone = local; selectedPosition = bone; p.S[14] = hitboxIndex; p.V[15] = inside; }
			}
			p.V[0] = p.V[2] = selectedPosition;
			// The skin point has a single influence with weight 1: the bone, the bone-local
			// position and an up normal.
			Data influence = new Data(new Dictionary<string, Data> { { "bone", new Data(selected.S("m_sBoneName")) }, { "position", VecData(selectedBone) }, { "normal", VecData(new V3(0f, 0f, 1f)) }, { "weight", new Data(1.0) } });
			p.SkinPoint = new Data(new Dictionary<string, Data> { { "influences", new Data(new List<Data> { influence }) } });
			p.LastSkinPosition = selectedPosition;
			p.HasSkinPosition = true;
			return true;
		}

		/// <summary>
		/// Returns the path state for an operator, creating it on first use.
		/// </summary>
		PathState PathFor(Data op) {
			if (!pathStates.TryGetValue(op, out PathState state)) { state = new PathState(); pathStates.Add(op, state); }
			return state;
		}

		/// <summary>
		/// Evaluates a quadratic Bezier from start through a middle control to end at t, using
		/// control points interpolated to the given time.
		/// </summary>
		V3 PathPoint(Data op, PathState state, float t, float time) {
			Data path = op["m_PathParams"];
			int start = path.I("m_nStartControlPointNumber"), end = path.I("m_nEndControlPointNumber");
			V3 a = CPAt(start, time) + V3.From(path["m_vStartPointOffset"]), b = CPAt(end, time) + V3.From(path["m_vEndOffset"]);
			V3 mid;
			// A mid control point is turned into a Bezier control that makes the curve pass
			// through it at t = 0.5, before the midpoint offset is added.
			if (path.I("m_nMidControlPointNumber", -1) >= 0) mid = CPAt(path.I("m_nMidControlPointNumber"), time) * 2f - (a + b) * 0.5f;
			else {
				mid = V3.Lerp(a, b, path.F("m_flMidPoint", .5f));
				float bulge = path.F("m_flBulge"); int basis = path.I("m_nBulgeControl");
				// With a bulge basis, the middle moves along the start (basis 1) or end (basis 2)
				// control point's forward axis. It moves by distance times bulge times how
				// perpendicular the path is to that axis, so a path along the axis gets no bulge.
				if (basis != 0) {
					Frame frame = Context.Transform(basis == 2 ? end : start); V3 delta = b - a;
					float distance = delta.Length; float alignment = distance > .0000001f ? 1f - Math.Abs(V3.Dot(delta / distance, frame.Forward)) : 0f;
					if (frame.Forward.Length > .0000001f) mid += frame.Forward * (distance * bulge * alignment / frame.Forward.Length);
				} else if (bulge != 0f) {
					// Without a basis, a random bulge within ±bulge per axis is drawn once per
					// operator and reused until Restart.
					if (!state.HasBulge) { state.Bulge = RandomVector(new V3(-bulge, -bulge, -bulge), new V3(bulge, bulge, bulge)); state.HasBulge = true; }
					mid += state.Bulge;
				}
			}
			mid += V3.From(path["m_vMidPointOffset"]);
			return V3.Lerp(V3.Lerp(a, mid, t), V3.Lerp(mid, b, t), t);
		}

		/// <summary>
		/// Returns a control point's position at a time inside the current step, interpolating from
		/// last step's position. Without history it uses the current position.
		/// </summary>
		V3 CPAt(int cp, float time) {
			if (!previousControlPoints.TryGetValue(cp, out V3 previous)) return Context.CP(cp);
			// With age 1.0, step 0.1 and time 0.95, the blend is 0.5, halfway between last step's
			// and this step's position.
			return V3.Lerp(previous, Context.CP(cp), Inputs.Clamp((time - (Context.Age - Context.Step)) / Context.Step, 0f, 1f));
		}

		/// <summary>
		/// Places each new particle at the next parameter along the path, stepping evenly from 0 to
		/// 1 and then looping or bouncing.
		/// </summary>
		bool InitializePath(Data op) {
			if (op.S("_class") != "C_INIT_CreateSequentialPathV2") return false;
			if (op.B("m_bCPPairs", false)) throw new NotSupportedException("Authored pairwise path needs segment routing");
			InputContext c = Context; Particle p = c.Particle; PathState state = PathFor(op);
			// The step spaces the assigned count across the path. A count of 5 gives 0.25, so
			// parameters 0, 0.25, 0.5, 0.75 and 1.
			float count = Inputs.Scalar(op["m_flNumToAssign"], c, 100f), step = count > 1f ? 1f / (count - 1f) : 0f;
			float value = state.Parameter; V3 point = PathPoint(op, state, value, p.Born); float max = Inputs.Scalar(op["m_fMaxDistance"], c);
			// Random jitter up to m_fMaxDistance per axis is added after the path point is taken
			// at the particle's birth time.
			point += RandomVector(new V3(-max, -max, -max), new V3(max, max, max)); p.V[0] = p.V[2] = point;
			// With m_bSaveOffset, V[15] keeps the parameter and both control point numbers.
			if (op.B("m_bSaveOffset", false)) p.V[15] = new V3(value, op["m_PathParams"].I("m_nStartControlPointNumber"), op["m_PathParams"].I("m_nEndControlPointNumber"));
			float next = value + step * state.Direction;
			// Values within 0.00001 of an end snap to it, so float drift still lands exactly on 0
			// or 1.
			if (Math.Abs(next - 1f) < .00001f) next = 1f;
			if (Math.Abs(next) < .00001f) next = 0f;
			if (next > 1f || next < 0f) {
				// Looping restarts at 0 after the parameter reaches 1 and wraps other overshoots.
				// Without looping the overshoot reflects and the direction reverses, which makes a
				// back-and-forth walk.
				if (op.B("m_bLoop", true)) next = value == 1f ? 0f : next > 1f ? next - 1f : -next;
				else { next = next > 1f ? 2f - next : -next; state.Direction *= -1; }
			}
			state.Parameter = next;
			return true;
		}

		/// <summary>
		/// Pulls each particle, in list order, toward its own slot on the path, one slot per
		/// particle per step.
		/// </summary>
		bool MaintainPath(Data op) {
			if (op.S("_class") != "C_OP_MaintainSequentialPath") return false;
			if (op.F("m_flTolerance") != 0f) throw new NotSupportedException("Authored path tolerance needs collection endpoint history");
			InputContext c = Context; Particle p = c.Particle; PathState state = PathFor(op); bool count = op.B("m_bUseParticleCount", false);
			float number = count ? Particles.Count : Inputs.Scalar(op["m_flNumToAssign"], c, 100f);
			// On the first particle of a new step the slot restarts at 0 when counting live
			// particles or when the count input is a dictionary. Otherwise slots carry on from
			// where the last step stopped.
			if (state.At != c.Age) { state.At = c.Age; if (count || op["m_flNumToAssign"].Value is Dictionary<string, Data>) state.Slot = 0; }
			int slot = state.Slot;
			// An out-of-range slot restarts at 0 when looping. Otherwise the direction reverses
			// and the slot is clamped back into 1..number-1.
			if (slot >= number || slot < 0) {
				if (op.B("m_bLoop", true)) state.Slot = slot = 0;
				else { state.Direction *= -1; state.Slot = slot = Math.Max(Math.Min(slot, (int)number - 1), 1); }
			}
			// The slot becomes a path parameter of slot / (number - 1). A single slot uses 0.
			V3 value = PathPoint(op, state, number <= 1f ? 0f : slot / (number - 1f), c.Age);
			// Retention is 1 minus cohesion, so the default cohesion of 1 snaps particles onto the
			// path.
			float max = Inputs.Scalar(op["m_fMaxDistance"], c); float retained = 1f - Inputs.Scalar(op["m_flCohesionStrength"], c, 1f);
			p.V[0] = PullPath(p.V[0], value, max, retained); p.V[2] = PullPath(p.V[2], value, max, retained);
			state.Slot += state.Direction;
			return true;
		}

		/// <summary>
		/// Keeps the point's direction from the target but sets its distance to min(distance, max)
		/// times retention. A point 10 away with max 4 and retention 0.5 ends up 2 units from the
		/// target.
		/// </summary>
		static V3 PullPath(V3 point, V3 target, float max, float retention) {
			V3 delta = point - target; float distance = delta.Length;
			return distance <= 0f ? target : target + delta * (Math.Min(distance, max) * retention / distance);
		}

		sealed class PathState { public float Parameter; public int Slot; public V3 Bulge; public bool HasBulge; public float Step = 1f, At = -1f; public int Direction = 1; }

		/// <summary>
		/// Returns the simulation to its unstarted state by clearing particles, events, history and
		/// all per-operator state. Emitted, the random generator and any bound control points or
		/// snapshots are left as they are, so particle Ids keep increasing after a restart.
		/// </summary>
		public void Restart() {
			Particles.Clear(); Events.Clear(); ParentEvents.Clear(); carry.Clear(); burstDone.Clear();
			previousControlPoints.Clear(); previousControlFrames.Clear(); priorSpeedVelocity.Clear(); endcapValues.Clear();
			pathStates.Clear(); remapCounts.Clear(); snapshotCursors.Clear(); ropeBaseLengths.Clear(); bolts.Clear(); pinnedIds.Clear(); Context.CollectionRandom.Clear(); Context.Age = 0f;
			Context.Particle = null; Context.Initializing = false; started = false; orbitCount = 0; endcapStarted = -1f;
			previousStep = 1f / 120f; Emitting = true; Endcap = false;
		}

		/// <summary>
		/// True when emission is off or no emitter can emit again. A repeated child trigger, an
		/// unfired burst or an unbounded (zero or negative) duration keeps it false.
		/// </summary>
		public bool EmissionFinished {
			get {
				if (!Emitting) return true;
				// Inputs are evaluated without a current particle, and the previous one is
				// restored in the finally block even on exceptions.
				InputContext c = Context; Particle oldParticle = c.Particle; c.Particle = null;
				try {
					foreach (string group in new[] { "m_PreEmissionOperators", "m_Operators" })
						foreach (Data op in Definition[group].Items)
							if (Enabled(op) && op.S("_class") == "C_OP_RepeatedTriggerChildGroup") return false;
					foreach (Data emitter in Definition["m_Emitters"].Items) {
						if (!Enabled(emitter)) continue;
						if (emitter.S("_class") == "C_OP_InstantaneousEmitter") { if (!burstDone.Contains(emitter)) return false; continue; }
						float duration = Inputs.Scalar(emitter["m_flEmissionDuration"], c), start = Inputs.Scalar(emitter["m_flStartTime"], c);
						if (duration <= 0f || c.Age < start + duration) return false;
					}
					return true;
				} finally { c.Particle = oldParticle; }
			}
		}

		/// <summary>
		/// Places a particle on a ring around a control point, with optional random thickness, and
		/// gives it an outward speed.
		/// </summary>
		void CreateRing(Data op, int totalCount) {
			InputContext c = Context; Particle p = c.Particle;
			float thickness = Inputs.Scalar(op["m_flThickness"], c); V3 cross = new V3(); if (thickness != 0f) { do cross = RandomVector(new V3(-1f, -1f, -1f), new V3(1f, 1f, 1f)); while (cross.Length > 1f); cross *= thickness; }
			// Particles per orbit defaults to the batch's total count when the input is left at
			// -1.
			float count = Inputs.Scalar(op["m_flParticlesPerOrbit"], c, -1f); if (count == -1f) count = totalCount;
			// The orbit counter advances before use. With even distribution and 8 per orbit, the
			// first particle sits at 45° and the eighth completes the circle.
			float angle = ++orbitCount * (op.B("m_bEvenDistribution", false) ? (float)(2 * Math.PI / Math.Max(1f, count)) : (float)(c.Random.NextDouble() * Math.PI * 2));
			float radius = Inputs.Scalar(op["m_flInitialRadius"], c), degrees = (float)(Math.PI / 180.0);
			// The ring point lies in the XY plane and is then tilted by pitch, yaw and roll given
			// in degrees.
			V3 position = RotateEuler(new V3((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius, 0f), Inputs.Scalar(op["m_flPitch"], c) * degrees, Inputs.Scalar(op["m_flYaw"], c) * degrees, Inputs.Scalar(op["m_flRoll"], c) * degrees);
			Frame frame = c.Transform(op["m_TransformInput"].I("m_nControlPoint", 0)); p.V[0] = frame.Point(position + cross);
			float speed = RandomBetween(Inputs.Scalar(op["m_flInitialSpeedMin"], c), Inputs.Scalar(op["m_flInitialSpeedMax"], c));
			// The outward speed is encoded by placing the previous position one previous step
			// closer to the centre.
			p.V[2] = p.V[0] - (p.V[0] - frame.Position).Normalized * (speed * previousStep);
			// XY-only velocity copies the current Z into the previous position, so the radial
			// motion has no vertical part.
			if (op.B("m_bXYVelocityOnly", true)) p.V[2] = new V3(p.V[2].X, p.V[2].Y, p.V[0].Z);
		}

		/// <summary>
		/// Keeps each neighbouring pair in list order within a band around the rest length, as a
		/// chain. Pinned particles (S[34] == 0) do not move.
		/// </summary>
		void ApplyRopeConstraint(Data op) {
			InputContext c = Context; float initial = Inputs.Scalar(op["m_flInitialRestingLength"], c, -1f), baseLength;
			// An authored initial length is stored again on every call.
			if (initial >= 0f) ropeBaseLengths[op] = baseLength = initial;
			else if (!ropeBaseLengths.TryGetValue(op, out baseLength) && Particles.Count > 0) {
				baseLength = 0;
				// The inferred length is the total initial chain length divided by the number of
				// links.
				for (int i = 1; i < Particles.Count; i++) baseLength += (Particles[i].InitialV[0] - Particles[i - 1].InitialV[0]).Length;
				baseLength /= Math.Max(1, Particles.Count - 1); ropeBaseLengths[op] = baseLength;
			}
			// The band defaults to 0.9 to 1.1 times the rest length.
			float restLength = baseLength * Inputs.Scalar(op["m_flRestLength"], c, 1f), minimum = restLength * Inputs.Scalar(op["m_flMinDistance"], c, .9f), maximum = restLength * Inputs.Scalar(op["m_flMaxDistance"], c, 1.1f);
			// The share of the error corrected per pass grows with dt. At dt = 1/60 and scale 15,
			// a quarter of the error is removed each pass.
			float adjustment = c.Step * op.F("m_flAdjustmentScale", 15f);
			for (int i = 1; i < Particles.Count; i++) {
				// Links inside the band are skipped. Others get a target distance clamped to the
				// nearer edge.
				Particle a = Particles[i - 1], b = Particles[i]; V3 delta = b.V[0] - a.V[0]; float distance = delta.Length; if (distance > maximum) distance = maximum; else if (distance < minimum) distance = minimum; else continue;
				// The correction runs along the link; a tiny floor on the length avoids dividing
				// by zero for coincident particles.
				V3 correction = delta * ((distance - delta.Length) / Math.Max(delta.Length, 1.1920929E-07f) * adjustment); bool aPinned = a.S[34] == 0f, bPinned = b.S[34] == 0f;
				// When one end is pinned the other end takes the whole correction. When neither is
				// pinned they share it; when both are pinned nothing moves.
				if (bPinned) { if (!aPinned) a.V[0] -= correction; } else if (aPinned) b.V[0] += correction; else { a.V[0] -= correction * .5f; b.V[0] += correction * .5f; }
			}
		}

		static float Saturate(float value) { return Inputs.Clamp(value, 0f, 1f); }
		/// <summary>
		/// Smoothstep on a value clamped to 0..1: 0.5 stays 0.5 and 0.25 becomes 0.15625.
		/// </summary>
		static float Smooth(float value) { value = Saturate(value); return value * value * (3f - 2f * value); }
		/// <summary>
		/// Handles random colour, sequences and yaw flips; other initializers continue to the
		/// snapshot initializers.
		/// </summary>
		bool InitializeSimple(Data op) {
			InputContext c = Context;
			Particle p = c.Particle;
			switch (op.S("_class"))
			{
			case "C_INIT_RandomColor":
				if (op.F("m_flTintPerc", 0f) > 0f) throw new NotSupportedException("Original random-color light tint requires scene-light sampling");
				// Colours are authored in 0..255 and stored in 0..1. A missing bound defaults to
				// white.
				V3 min = op.Has("m_ColorMin") ? V3.From(op["m_ColorMin"]) / 255f : new V3(1f, 1f, 1f), max = op.Has("m_ColorMax") ? V3.From(op["m_ColorMax"]) / 255f : new V3(1f, 1f, 1f);
				p.V[op.I("m_nFieldOutput", 6)] = V3.Lerp(min, max, (float)c.Random.NextDouble());
				return true;
			case "C_INIT_RandomSequence":
			case "C_INIT_RandomSecondSequence":
				if (op.B("m_bShuffle", false) || op.B("m_bLinear", false) || op["m_WeightedList"].Count > 0) throw new NotSupportedException("Authored shuffled/weighted sequence table needs its native adapter");
				int lo = op.I("m_nSequenceMin"), hi = op.I("m_nSequenceMax");
				if (hi < lo) throw new InvalidOperationException("Inverted native sequence range");
				// The upper sequence bound is inclusive. The first sequence class writes S[9] and
				// the second writes S[13].
				p.S[op.S("_class") == "C_INIT_RandomSequence" ? 9 : 13] = c.Random.Next(lo, hi + 1);
				return true;
			// Yaw is folded into one turn and then shifted by π, which flips the particle by half a
			// turn.
			case "C_INIT_RandomYawFlip": if (c.Random.NextDouble() < op.F("m_flPercent", .5f)) p.S[12] = p.S[12] % (2f * (float)Math.PI) + (float)Math.PI; return true;
			default: return InitializeSnapshots(op);
			}
		}

		/// <summary>
		/// Handles the lifetime fades, radius interpolation, spin, clamps, colour fades,
		/// control-point snapping and endcap operators; other classes continue to OperateAmbient.
		/// </summary>
		bool OperateSimple(Data op, float dt) {
			InputContext c = Context;
			Particle p = c.Particle;
			float age = c.Age - p.Born, life = p.S[1];
			switch (op.S("_class"))
			{
			case "C_OP_FadeOutSimple":
				int output=op.I("m_nFieldOutput",7);float fade=op.F("m_flFadeOutTime",.25f),start=1-fade;
				// Fade-out starts at 1 - fade of the lifespan: fade 0.25 starts at 75%. Taking the
				// minimum means it can lower the value but never raise it.
				if(life>0&&age/life>start)p.S[output]=Math.Min(p.S[output],p.InitialS[output]*(1-Smooth((age/life-start)/Math.Max(fade,1e-7f))));
				return true;
			case "C_OP_FadeInSimple":
				output=op.I("m_nFieldOutput",7);float duration=op.F("m_flFadeInTime",.25f)*life;
				// Fade-in lasts a fraction of the life. Testing age - dt lets the step that
				// crosses the end still write the final, fully faded-in value.
				if(Math.Max(0,age-dt)<duration)p.S[output]=p.InitialS[output]*Smooth(age/duration);
				return true;
			case "C_OP_InterpolateRadius":
				// When the window is shorter than one step its end widens to one step after start,
				// and the test below allows one more step, so the radius still gets set.
				start=op.F("m_flStartTime");var end=op.F("m_flEndTime",1f);if(life>0&&end>start){float a=age/life,step=dt/life,realEnd=life*(end-start)<=dt?start+step:end;
					// A bias of exactly 0 counts as 0.5, and ease-in-out overrides the bias. The
					// scale is clamped between the start and end scales and multiplies the initial
					// radius.
					if(a>=start&&a<=realEnd+step){float t=Saturate((a-start)/(end-start)),bias=op.F("m_flBias",.5f);if(bias==0)bias=.5f;if(op.B("m_bEaseInAndOut",false))t=t*t*(3-2*t);else if(bias!=.5f)t=bias<=0?0:bias>=1?1:t/((1-t)*(1/bias-2)+1);float from=Inputs.Scalar(op["m_flStartScale"],c,1),to=Inputs.Scalar(op["m_flEndScale"],c,1);p.S[3]=p.InitialS[3]*Inputs.Clamp(from+(to-from)*t,Math.Min(from,to),Math.Max(from,to));}}return true;
			// A particle born during this step spins only for the time it has existed.
			case "C_OP_SpinUpdate": p.S[4]+=p.S[5]*Math.Min(dt,Math.Max(0,age));return true;
			case "C_OP_ClampScalar":output=op.I("m_nFieldOutput",3);p.S[output]=Math.Min(Math.Max(p.S[output],Inputs.Scalar(op["m_flOutputMin"],c)),Inputs.Scalar(op["m_flOutputMax"],c,1));return true;
			case "C_OP_ColorInterpolate":output=op.I("m_nFieldOutput",6);float fs=op.F("m_flFadeStartTime"),fe=op.F("m_flFadeEndTime",1);
				// Colour fades from the particle's initial colour to m_ColorFade (white when
				// missing), with smoothstep easing by default.
				if(life>0&&fe!=fs){float t=Saturate((age/life-fs)/(fe-fs));if(op.B("m_bEaseInOut",true))t=Smooth(t);V3 color=op.Has("m_ColorFade")?V3.From(op["m_ColorFade"])/255:new V3(1,1,1);p.V[output]=V3.Lerp(p.InitialV[output],color,t);}return true;
			// Snaps both positions to the control point plus an offset, so the particle carries no
			// velocity.
			case "C_OP_SetToCP":V3 offset=V3.From(op["m_vecOffset"]);if(op.B("m_bOffsetLocal",false))offset=c.Direction(offset);p.V[0]=p.V[2]=c.CP(op.I("m_nControlPointNumber"))+offset;return true;
			// Kills particles once the endcap has lasted longer than the decay time.
			case "C_OP_EndCapTimedDecay":if(Endcap&&c.Age-endcapStarted>Inputs.Scalar(op["m_flDecayTime"],c,0))p.S[1]=-1;return true;
			case "C_OP_LerpEndCapScalar":
				if(Endcap){
					int field=op.I("m_nFieldOutput",3);
					if(!endcapValues.TryGetValue(op,out Dictionary<int,float> map))endcapValues.Add(op,map=new Dictionary<int,float>());
					// The particle's value on its first endcap step becomes the start of the lerp,
					// so later steps ease from that value to m_flOutput.
					if(!map.TryGetValue(p.Id,out float old))map.Add(p.Id,old=p.S[field]);
					float t=Saturate((c.Age-endcapStarted)/(op.F("m_flLerpTime",1)+1e-7f));
					p.S[field]=old+(op.F("m_flOutput",1)-old)*t;
				}
				return true;
			default:return OperateAmbient(op,dt);
			}
		}

		/// <summary>
		/// Handles skin-following and control-point-snapshot operators, including
		/// C_OP_SetFromCPSnapshot on the same line as the first case; other classes continue to
		/// OperateMath.
		/// </summary>
		bool OperateSnapshots(Data op, float dt) {
			InputContext c = Context;
			Particle p = c.Particle;
			switch (op.S("_class")) {
			// Rigid skinning snaps to the evaluated skin point each step and can also replace the
			// normal and scale the initial radius. Without a skin point or evaluator nothing
			// happens.
			case "C_OP_SnapshotRigidSkinToBones": if (p.SkinPoint == null || c.SkinPoint == null) return true; SkinResult result = c.SkinPoint(p.SkinPoint); p.V[0] = p.V[2] = result.Position; p.LastSkinPosition = result.Position; p.HasSkinPosition = true; if (op.B("m_bTransformNormals", false)) p.V[21] = result.Normal; if (op.B("m_bTransformRadii", false)) p.S[3] = p.InitialS[3] * result.Scale; return true; case "C_OP_SetFromCPSnapshot":
					// The start point is clamped into the snapshot and the increment is at least
					// 1.
					Data snapshot = Snapshot(op, "m_nControlPointNumber", 1); Data points = snapshot["points"]; int start = Math.Max(0, Math.Min(points.Count - 1, (int)Inputs.Scalar(op["m_nSnapShotStartPoint"], c))), increment = Math.Max(1, (int)Inputs.Scalar(op["m_nSnapShotIncrement"], c, 1));
					// Particles take points in order: with 10 points, start 2 and increment 3,
					// particle 4 reads point 14 % 10 = 4. Reverse mirrors that index.
					int index = op.B("m_bRandom", false) ? c.Random.Next(points.Count) : (start + c.Index * increment) % points.Count;
					if (op.B("m_bReverse", false)) index = points.Count - 1 - index; if (op.B("m_bSubSample", false)) throw new NotSupportedException("Fractional snapshot interpolation needs neighbouring source rows");
					int write = op.I("m_nAttributeToWrite"), read = op.I("m_nAttributeToRead", 0); V3 value = SnapshotVector(points[index], read);
					// The position blends toward the snapshot. By default the previous position
					// follows, which cancels the implied velocity.
					p.V[write] = V3.Lerp(p.V[write], value, Inputs.Scalar(op["m_flInterpolation"], c, 1f)); if (write == 0 && op.B("m_bPrev", true)) p.V[2] = p.V[0]; return true;
				case "C_OP_LockToBone":
					if (p.SkinPoint != null && c.SkinPoint != null) {
						result = c.SkinPoint(p.SkinPoint);
						// Locking to a bone adds the skin point's movement since last time, with
						// the previous position scaled by m_flPrevPosScale.
						if (p.HasSkinPosition) { V3 movement = result.Position - p.LastSkinPosition; p.V[0] += movement; p.V[2] += movement * op.F("m_flPrevPosScale", 1f); }
						p.LastSkinPosition = result.Position; p.HasSkinPosition = true;
					} else if (started) { V3 movement = c.Position - previousOrigin; p.V[0] += movement; p.V[2] += movement * op.F("m_flPrevPosScale", 1f); }
					return true;
			}
			return OperateMath(op, dt);
		}

		/// <summary>
		/// Advances the simulation by one substep: pre-emission control-point operators, emission,
		/// per-operator updates with constraints, removal of dead particles, then history for the
		/// next step. dt must be in (0, 0.1].
		/// </summary>
		public void Step(float dt, V3 origin) {
			if (dt <= 0f || dt > 0.1f) throw new ArgumentOutOfRangeException("dt", "Use fixed substeps no larger than 100ms");
			Events.Clear();
			InputContext c = Context;
			// Control point 0 is set to the origin before pre-emission operators run. They may
			// overwrite it, and it is read back afterwards.
			c.Step = dt; c.Position = origin; c.ControlPoints[0] = origin; c.Particle = null;
			foreach (Data op in Definition["m_PreEmissionOperators"].Items) {
				if (!Enabled(op)) continue;
				switch (op.S("_class")) {
				case "C_OP_SetControlPointFieldToScalarExpression": {
					float first = Inputs.Scalar(op["m_flInput1"], c), second = Inputs.Scalar(op["m_flInput2"], c), value;
					switch (op.S("m_nExpression", "SCALAR_EXPRESSION_ADD")) {
					// Division by zero yields 0.
					case "SCALAR_EXPRESSION_DIVIDE": value = second == 0f ? 0f : first / second; break;
					case "SCALAR_EXPRESSION_ADD": value = first + second; break;
					case "SCALAR_EXPRESSION_MULTIPLY": value = first * second; break;
					default: throw Unsupported(op);
					}
					if (op.Has("m_flOutputRemap")) value = Inputs.Map(op["m_flOutputRemap"], value);
					int output = op.I("m_nOutputCP", 2), component = op.I("m_nOutVectorField", 0);
					V3 current = c.CP(output);
					// Interpolation (clamped 0..1) moves the component part of the way toward the
					// result on each step.
					value = current[component] + (value - current[component]) * Inputs.Clamp(Inputs.Scalar(op["m_flInterpolation"], c, 1f), 0f, 1f);
					c.ControlPoints[output] = component == 0 ? new V3(value, current.Y, current.Z) : component == 1 ? new V3(current.X, value, current.Z) : new V3(current.X, current.Y, value);
					break; }
				case "C_OP_RemapSpeedtoCP": {
					int input = op.I("m_nInControlPointNumber", 0), output = op.I("m_nOutControlPointNumber", -1), component = op.I("m_nField", 0);
					// Missing output, a read from its own output, or a component outside 0..2
					// skips the operator.
					if (output < 0 || input == output || component < 0 || component > 2) break;
					// Speed comes from the input control point's movement since the last step, and
					// is 0 on the first step.
					V3 velocity = previousControlPoints.TryGetValue(input, out V3 previous) ? (c.CP(input) - previous) / dt : new V3();
					float speed = velocity.Length;
					// Delta-V mode measures the change in velocity from the last value this
					// operator recorded.
					if (op.B("m_bUseDeltaV", false)) {
						priorSpeedVelocity.TryGetValue(op, out V3 prior);
						speed = (velocity - prior).Length;
						priorSpeedVelocity[op] = velocity;
					}
					float inputMin = op.F("m_flInputMin"), inputMax = op.F("m_flInputMax", 1f);
					float ratio = inputMin == inputMax ? speed < inputMin ? 0 : 1 : Inputs.Clamp((speed - inputMin) / (inputMax - inputMin), 0f, 1f);
					float value = op.F("m_flOutputMin") + (op.F("m_flOutputMax", 1f) - op.F("m_flOutputMin")) * ratio;
					V3 current = c.CP(output);
					c.ControlPoints[output] = component == 0 ? new V3(value, current.Y, current.Z) : component == 1 ? new V3(current.X, value, current.Z) : new V3(current.X, current.Y, value);
					break; }
				case "C_OP_SetControlPointToVectorExpression": c.ControlPoints[op.I("m_nOutputCP", 0)] = Expression(op, c); break;
				default: if (CollectionOperator == null || !CollectionOperator(op)) throw Unsupported(op); break;
				}
			}
			// The origin is re-read, so a pre-emission operator that moved control point 0 also
			// moves emission.
			origin = c.CP(0); c.Position = origin;
			// Age advances before emitting, so this step emits over (age0, Age].
			float age0 = c.Age; c.Age += dt;
			// The endcap start is the first step's age after Endcap is set.
			if (Endcap && endcapStarted < 0f) endcapStarted = c.Age;
			if (Emitting) foreach (Data emitter in Definition["m_Emitters"].Items) {
				if (!Enabled(emitter)) continue;
				float start = Inputs.Scalar(emitter["m_flStartTime"], c), duration = Inputs.Scalar(emitter["m_flEmissionDuration"], c);
				// Emission covers the overlap of this step with the emitter's active window. A
				// zero or negative duration means the emitter never stops.
				float emitFrom = Math.Max(age0, start), emitTo = Math.Min(c.Age, duration > 0f ? start + duration : float.MaxValue);
				if (emitTo < emitFrom) continue;
				switch (emitter.S("_class")) {
				case "C_OP_ContinuousEmitter": {
					if (emitter.B("m_bInitFromKilledParentParticles", false)) {
						string type = emitter.S("m_nEventType", "PARTICLE_EVENT_TYPE_MASK_KILLED");
						// Killed-parent emission spawns one particle per matching parent event, at
						// that parent's position. Rate is not used.
						foreach (ParticleEvent e in ParentEvents) if (e.Type == type) Spawn(c.Age, e.Particle.V[0], 1, Particles.Count + 1);
						break;
					}
					float rate = Math.Max(0f, Inputs.Scalar(emitter["m_flEmitRate"], c, 100f));
					// A snapshot control point multiplies the rate by its point count, or by 0
					// when none is bound.
					if (emitter.Has("m_nSnapshotControlPoint")) rate *= c.Snapshots.TryGetValue(emitter.I("m_nSnapshotControlPoint", 0), out Data snapshot) ? snapshot["points"].Count : 0;
					if (emitter.F("m_flScalePerParentParticle") > 0f) rate *= emitter.F("m_flScalePerParentParticle") * (c.ParentParticles == null ? Particles.Count : c.ParentParticles.Count);
					carry.TryGetValue(emitter, out double previous);
					double due = previous + (emitTo - emitFrom) * rate;
					// The running total starts from the stored carry. Rate 100 at dt 1/60 gives
					// 1.667, so 1 spawn and 0.667 carried. The 1e-5 tolerance makes a total like
					// 2.99999 count as 3.
					int count = (int)Math.Floor(due + 1e-5);
					carry[emitter] = due - count;
					// A forced first-update emission adds one particle at the window start on the
					// very first step.
					bool force = !started && emitter.B("m_bForceEmitOnFirstUpdate", false);
					int total = count + (force ? 1 : 0);
					for (int i = 0; i < total; i++) {
						// Births land where the running total crosses each whole number. With
						// carry 0.667 and rate 100, the first is 0.00333 s after the window start.
						float birth = force && i == 0 ? emitFrom : Math.Min(emitTo, emitFrom + (float)((i + (force ? 0 : 1) - previous) / Math.Max(rate, 0.0001f)));
						float blend = Inputs.Clamp((birth - age0) / dt, 0f, 1f);
						// The spawn position blends from last step's origin to this one by birth
						// time, so particles spread along the path the system moved this step.
						Spawn(birth, V3.Lerp(started ? previousOrigin : origin, origin, blend), total, Math.Min(maximum, Particles.Count - i + total));
					}
					break; }
				case "C_OP_InstantaneousEmitter": {
					// A burst fires once, on the first step at or after its start time.
					if (burstDone.Contains(emitter) || c.Age < start) break;
					burstDone.Add(emitter);
					int burst = (int)Inputs.Scalar(emitter["m_nParticlesToEmit"], c, 100f);
					if (emitter.Has("m_nSnapshotControlPoint")) {
						if (!c.Snapshots.TryGetValue(emitter.I("m_nSnapshotControlPoint", 0), out Data snapshot)) throw new InvalidOperationException("Burst requires original snapshot CP");
						burst = snapshot["points"].Count;
					}
					int limit = Math.Min(maximum, Particles.Count + burst);
					// Every burst particle is born at the start time at the current origin, and
					// all share the same batch count.
					for (int i = 0; i < burst; i++) Spawn(start, origin, burst, limit);
					break; }
				case "C_OP_NoiseEmitter": EmitNoise(emitter, age0, dt, origin); break;
				default: throw Unsupported(emitter);
				}
			}
			// Operators see the live particle count.
			c.Initializing = false; c.Count = Particles.Count;
			foreach (Data op in Definition["m_Operators"].Items) {
				if (!Enabled(op)) continue;
				string endcapState = op.S("m_nOpEndCapState", "PARTICLE_ENDCAP_ALWAYS_ON");
				// Operators marked endcap-only skip until the endcap begins, and endcap-off ones
				// stop when it does.
				if (endcapState == "PARTICLE_ENDCAP_ENDCAP_ON" && !Endcap || endcapState == "PARTICLE_ENDCAP_ENDCAP_OFF" && Endcap) continue;
				// Each operator runs over every particle before the next operator starts, so
				// operator order in the definition decides the update order.
				for (int i = 0; i < Particles.Count; i++) { c.Particle = Particles[i]; c.Index = i; Operate(op, dt, origin - previousOrigin); }
				// Constraints run right after basic movement, m_nMaxConstraintPasses times
				// (default 3).
				if (op.S("_class") == "C_OP_BasicMovement") for (int pass = 0; pass < op.I("m_nMaxConstraintPasses", 3); pass++) ApplyConstraints();
			}
			// Iterating backwards keeps indices valid while removing. Each removed particle raises
			// a kill event.
			for (int i = Particles.Count - 1; i >= 0; i--) if (Particles[i].S[1] < 0f) { Events.Add(new ParticleEvent("PARTICLE_EVENT_TYPE_MASK_KILLED", Particles[i])); Particles.RemoveAt(i); }
			// Control-point history is rebuilt from the current points, so the next step measures
			// movement from this one.
			previousControlPoints.Clear(); foreach (var pair in c.ControlPoints) previousControlPoints.Add(pair.Key, pair.Value);
			previousControlFrames.Clear(); foreach (var pair in c.ControlPoints) previousControlFrames.Add(pair.Key, c.Transform(pair.Key));
			// Parent events are consumed by this step, and the current step length becomes
			// previousStep for velocity encoding next time.
			ParentEvents.Clear(); c.Particle = null; previousOrigin = origin; previousStep = dt; started = true;
		}

		/// <summary>
		/// Creates one particle unless the cap is reached, fills it from the definition's constant
		/// defaults, and runs the enabled initializers in order before adding it to the list.
		/// </summary>
		void Spawn(float birth, V3 origin, int batchCount, int totalCount) {
			if (Particles.Count >= maximum) return;
			var p = new Particle { Born = birth, Id = Emitted++, RenderRandom = (float)Context.Random.NextDouble() };
			p.V[0] = p.V[2] = origin;
			// S[8] holds the birth time and S[11] the Id.
			p.S[8] = birth; p.S[11] = p.Id;
			p.S[1] = Definition.F("m_flConstantLifespan", 1f);
			p.S[9] = Definition.I("m_nConstantSequenceNumber", 0);
			if (Definition.Has("m_ConstantNormal")) p.V[21] = V3.From(Definition["m_ConstantNormal"]);
			p.S[3] = Definition.F("m_flConstantRadius", 5f);
			p.S[7] = Definition.F("m_flConstantAlpha", 1f);
			p.V[6] = Definition.Has("m_ConstantColor") ? V3.From(Definition["m_ConstantColor"]) / 255f : new V3(1f, 1f, 1f);
			InputContext c = Context;
			// Initializers see the index the particle will take in the list and the batch totals.
			// SpawnNumber is the Id plus the batch size.
			c.Particle = p; c.Initializing = true; c.Index = Particles.Count; c.Count = totalCount; c.SpawnNumber = p.Id + batchCount;
			foreach (Data op in Definition["m_Initializers"].Items) {
				if (!Enabled(op)) continue;
				switch (op.S("_class")) {
				case "C_INIT_CreateWithinSphereTransform": CreateSphere(op); break;
				case "C_INIT_RingWave": CreateRing(op, totalCount); break;
				case "C_INIT_PositionOffset": {
					V3 min = Inputs.Vector(op["m_OffsetMin"], c), max = Inputs.Vector(op["m_OffsetMax"], c);
					V3 offset = new V3(min.X + (max.X - min.X) * (float)c.Random.NextDouble(), min.Y + (max.Y - min.Y) * (float)c.Random.NextDouble(), min.Z + (max.Z - min.Z) * (float)c.Random.NextDouble());
					// A proportional offset is multiplied by the radius set so far, so initializer
					// order matters.
					if (op.B("m_bProportional", false)) offset *= p.S[3];
					if (op.B("m_bLocalCoords", false)) offset = c.Direction(offset);
					// Both positions shift, so the offset moves the particle without giving it
					// velocity.
					p.V[0] += offset; p.V[2] += offset;
					break; }
				case "C_INIT_RemapInitialDirectionToTransformToVector": {
					if (op.Has("m_flOffsetRot") || op.Has("m_TransformInput")) throw new NotSupportedException("Rotated/alternate direction transform");
					// The direction is measured from the spawn origin passed in, not from a
					// control point.
					V3 direction = p.V[0] - origin;
					if (op.B("m_bNormalize", false)) direction = direction.Normalized;
					p.V[op.I("m_nFieldOutput", 0)] = direction * op.F("m_flScale", 1f);
					break; }
				case "C_INIT_InitFloat": FloatSet(op, true); break;
				case "C_INIT_InitVec": VectorSet(op, true, op.I("m_nOutputField", 6), Inputs.Vector(op["m_InputValue"], c)); break;
				case "C_INIT_SetVectorAttributeToVectorExpression": VectorSet(op, true, op.I("m_nOutputField", 0), Expression(op, c)); break;
				default: if (!InitializeSimple(op)) throw Unsupported(op); break;
				}
			}
			// Capture runs after every initializer, so the particle's initial values include all
			// initializer changes. The context's current particle is cleared afterwards.
			p.Capture(); Particles.Add(p); c.Particle = null; c.Initializing = false;
		}

		/// <summary>
		/// Sets a scalar field through a set method and blends toward it. As an initializer the
		/// baseline is the current value; as an operator it is the initial value.
		/// </summary>
		void FloatSet(Data op, bool initial) {
			InputContext c = Context; Particle p = c.Particle;
			int field = op.I("m_nOutputField", 3);
			float value = Inputs.Scalar(op["m_InputValue"], c), baseline = initial ? p.S[field] : p.InitialS[field];
			string method = op.S("m_nSetMethod", "PARTICLE_SET_REPLACE_VALUE");
			// As elsewhere, angle fields convert degrees to radians unless the method scales a
			// value.
			if ((field == 4 || field == 5 || field == 12 || field == 20) && method != "PARTICLE_SET_SCALE_INITIAL_VALUE" && method != "PARTICLE_SET_SCALE_CURRENT_VALUE") value *= 0.017453292f;
			float target = Inputs.Set(value, baseline, p.S[field], c.Step, method);
			float strength = Inputs.Clamp(Inputs.Scalar(op[initial ? "m_InputStrength" : "m_Lerp"], c, 1f), 0f, 1f);
			// Strength blends toward the target: current 2, target 6 and strength 0.5 give 4.
			p.S[field] += (target - p.S[field]) * strength;
			// Alpha fields are clamped to 0..1 and radius is kept non-negative.
			if (field == 7 || field == 16) p.S[field] = Inputs.Clamp(p.S[field], 0f, 1f); else if (field == 3) p.S[field] = Math.Max(0f, p.S[field]);
		}

		/// <summary>
		/// Vector version of FloatSet: each axis goes through the set method, colour is clamped,
		/// and the result is optionally normalised and then lerped in by m_Lerp.
		/// </summary>
		void VectorSet(Data op, bool initial, int field, V3 value) {
			InputContext c = Context; Particle p = c.Particle;
			V3 current = p.V[field], baseline = initial ? current : p.InitialV[field];
			string method = op.S("m_nSetMethod", "PARTICLE_SET_REPLACE_VALUE");
			V3 result = new V3(Inputs.Set(value.X, baseline.X, current.X, c.Step, method), Inputs.Set(value.Y, baseline.Y, current.Y, c.Step, method), Inputs.Set(value.Z, baseline.Z, current.Z, c.Step, method));
			if (field == 6) result = new V3(Saturate(result.X), Saturate(result.Y), Saturate(result.Z));
			if (op.B("m_bNormalizedOutput", false)) result = result.Normalized;
			p.V[field] = V3.Lerp(current, result, Inputs.Clamp(Inputs.Scalar(op["m_Lerp"], c, 1f), 0f, 1f));
		}

		/// <summary>
		/// Evaluates a vector expression of two inputs. Multiply, divide, min and max work per
		/// component, and LERP uses m_flLerp.
		/// </summary>
		V3 Expression(Data op, InputContext c) {
			V3 a = Inputs.Vector(op["m_vInput1"], c), b = Inputs.Vector(op["m_vInput2"], c);
			switch (op.S("m_nExpression", "VECTOR_EXPRESSION_ADD")) {
			case "VECTOR_EXPRESSION_ADD": return a + b;
			case "VECTOR_EXPRESSION_SUBTRACT": return a - b;
			case "VECTOR_EXPRESSION_MUL": return V3.Mul(a, b);
			case "VECTOR_EXPRESSION_INPUT_1": return a;
			case "VECTOR_EXPRESSION_DIVIDE": return new V3(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
			case "VECTOR_EXPRESSION_MIN": return new V3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
			case "VECTOR_EXPRESSION_MAX": return new V3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
			case "VECTOR_EXPRESSION_CROSSPRODUCT": return V3.Cross(a, b);
			case "VECTOR_EXPRESSION_LERP": return V3.Lerp(a, b, Inputs.Scalar(op["m_flLerp"], c));
			default: throw new NotSupportedException("Vector expression " + op.S("m_nExpression"));
			}
		}

		/// <summary>
		/// Applies one operator to the context's current particle. Movement, decay, set,
		/// cross-product, simple ramps and position lock are handled here; the rest go to
		/// OperateSimple and then CollectionOperator.
		/// </summary>
		void Operate(Data op, float dt, V3 movement) {
			InputContext c = Context; Particle p = c.Particle;
			switch (op.S("_class")) {
			case "C_OP_BasicMovement": {
				float drag = Inputs.Clamp(Inputs.Scalar(op["m_fDrag"], c), 0f, 0.9999999f);
				// The velocity carried forward is rescaled for a change in step length and damped
				// by drag at a 30 Hz reference. Drag 0.1 over dt = 1/30 keeps 90%.
				float retained = dt / previousStep * (float)Math.Pow(1f - drag, dt * 30f);
				V3 acceleration = V3.From(op["m_Gravity"]);
				foreach (Data force in Definition["m_ForceGenerators"].Items) {
					// Only Perlin curl-noise force generators are supported; any other generator
					// is refused.
					if (force.S("_class") != "C_OP_CurlNoiseForce" || force.S("m_nNoiseType", "PARTICLE_DIR_NOISE_PERLIN") != "PARTICLE_DIR_NOISE_PERLIN") throw Unsupported(force);
					V3 frequency = Inputs.Vector(force["m_vecNoiseFreq"], c, new V3(.02f, .02f, .02f)), scale = Inputs.Vector(force["m_vecNoiseScale"], c, new V3(1000f, 1000f, 1000f));
					V3 offset = Inputs.Vector(force["m_vecOffset"], c) + Inputs.Vector(force["m_vecOffsetRate"], c) * c.Age;
					// Each generator adds noise sampled at the frequency-scaled position, shifted
					// by a time-varying offset and scaled per axis.
					acceleration += V3.Mul(NativeNoise.Vector(V3.Mul(p.V[0], frequency) + offset), scale);
				}
				V3 current = p.V[0];
				// Verlet step: the previous displacement times the retention, plus acceleration
				// times dt². S[34] scales the acceleration, so pinned particles (S[34] = 0) get
				// none.
				p.V[0] += (current - p.V[2]) * retained + acceleration * (p.S[34] * dt * dt);
				p.V[2] = current;
				break; }
			case "C_OP_Decay": if (c.Age - p.Born >= p.S[1]) p.S[1] = -1f; break;
			case "C_OP_SetFloat": FloatSet(op, false); break;
			case "C_OP_SetVec": VectorSet(op, false, op.I("m_nOutputField", 6), Inputs.Vector(op["m_InputValue"], c)); break;
			case "C_OP_RemapCrossProductOfTwoVectorsToVector": {
				V3 cross = V3.Cross(Inputs.Vector(op["m_InputVec1"], c), Inputs.Vector(op["m_InputVec2"], c));
				if (op.B("m_bNormalize", false)) cross = cross.Normalized;
				p.V[op.I("m_nFieldOutput", 0)] = cross;
				break; }
			case "C_OP_RampScalarLinearSimple": {
				// A ratio of -1 for particles with no lifespan keeps them outside normal windows.
				float ratio = p.S[1] > 0f ? (c.Age - p.Born) / p.S[1] : -1f;
				int field = op.I("m_nField", 3);
				if (ratio >= op.F("m_flStartTime") && ratio < op.F("m_flEndTime", 1f)) p.S[field] = Math.Max(0f, p.S[field] + op.F("m_Rate") * dt);
				break; }
			case "C_OP_PositionLock": {
				int control = op["m_TransformInput"].I("m_nControlPoint", 0);
				// Only particles born before this step began follow the control point, so
				// particles spawned this step at the new location are not shifted twice.
				if (started && p.Born <= c.Age - dt + 1e-6f && previousControlPoints.TryGetValue(control, out V3 previous)) {
					// The frame lookup is safe whenever the position lookup succeeded, because
					// both histories are rebuilt from the same control points.
					if (op.B("m_bLockRot", false)) { Frame before = previousControlFrames[control], after = c.Transform(control); p.V[0] = after.Point(before.InversePoint(p.V[0])); p.V[2] = after.Point(before.InversePoint(p.V[2])); }
					else { V3 delta = c.CP(control) - previous; p.V[0] += delta; p.V[2] += delta; }
				}
				break; }
			default: if (!OperateSimple(op, dt) && (CollectionOperator == null || !CollectionOperator(op))) throw Unsupported(op); break;
			}
		}

		/// <summary>
		/// An operator runs unless m_bEnabled is false or m_bDisableOperator is true.
		/// </summary>
		public static bool Enabled(Data op) { return op.B("m_bEnabled", true) && !op.B("m_bDisableOperator", false); }

		NotSupportedException Unsupported(Data op) { return new NotSupportedException(Resource + ": " + op.S("_class")); }

		/// <summary>
		/// Returns the snapshot bound to the operator's control point, and throws when it is
		/// missing or has no points.
		/// </summary>
		Data Snapshot(Data op, string field, int fallback) {
			int control = op.I(field, fallback);
			if (!Context.Snapshots.TryGetValue(control, out Data snapshot) || snapshot["points"].Count == 0) throw new InvalidOperationException(Resource + ": original snapshot CP " + control + " is not bound");
			return snapshot;
		}

		/// <summary>
		/// Chooses which snapshot point the next particle reads: random, a direct read index
		/// (skinned only), a manual index (unskinned only), or a per-operator cursor.
		/// </summary>
		int SnapshotIndex(Data op, int count, bool skinned) {
			if (op.B("m_bRandom", false)) return Context.Random.Next(count);
			// The direct index is taken modulo the count as an unsigned value, so -1 with 10
			// points reads 4294967295 % 10 = 5.
			if (skinned && op.S("m_nIndexType") == "SNAPSHOT_INDEX_DIRECT") return (int)((uint)(int)Inputs.Scalar(op["m_flReadIndex"], Context) % (uint)count);
			if (!skinned && op.Has("m_nManualSnapshotIndex")) {
				int manual = (int)Inputs.Scalar(op["m_nManualSnapshotIndex"], Context, -1f);
				if (manual >= 0) return manual % count;
			}
			// A new cursor begins at m_nSnapShotStartPoint.
			if (!snapshotCursors.TryGetValue(op, out int cursor)) cursor = op.I("m_nSnapShotStartPoint", 0);
			// The skinned increment is not clamped, so 0 keeps reading one point and a negative
			// value walks backwards. The unskinned increment is at least 1.
			int increment = skinned ? (int)op.F("m_flIncrement", 1f) : Math.Max(1, (int)Inputs.Scalar(op["m_nSnapShotIncrement"], Context, 1f));
			// The double modulo keeps negative cursors in range: -3 with 10 points gives 7.
			int index = (cursor % count + count) % count;
			snapshotCursors[op] = cursor + increment;
			return op.B("m_bReverse", false) ? count - 1 - index : index;
		}

		/// <summary>
		/// Only the position and normal columns are available as vectors.
		/// </summary>
		static V3 SnapshotVector(Data point, int field) {
			switch (field) {
			case 0: return V3.From(point["position"]);
			case 21: return V3.From(point["normal"]);
			default: throw new NotSupportedException("Unbaked snapshot vector column " + field);
			}
		}

		/// <summary>
		/// Handles skinned snapshots, plain snapshots and creation from parent particles; other
		/// classes continue to InitializeMath.
		/// </summary>
		bool InitializeSnapshots(Data op) {
			InputContext c = Context; Particle p = c.Particle;
			switch (op.S("_class")) {
			case "C_INIT_InitSkinnedPositionFromCPSnapshot": {
				Data snapshot = Snapshot(op, "m_nSnapshotControlPointNumber", 1);
				Data point = snapshot["points"][SnapshotIndex(op, snapshot["points"].Count, true)];
				if (c.SkinPoint == null) throw new InvalidOperationException(Resource + ": animated source model is not bound");
				SkinResult result = c.SkinPoint(point);
				p.SkinPoint = point; p.LastSkinPosition = result.Position; p.HasSkinPosition = true;
				// In rigid mode the position is left at the zero vector.
				p.V[0] = p.V[2] = op.B("m_bRigid", false) ? new V3() : result.Position;
				if (op.B("m_bSetNormal", false)) {
					p.V[21] = op.B("m_bRigid", false) ? V3.From(point["normal"]) : result.Normal;
					float speed = RandomBetween(op.F("m_flMinNormalVelocity"), op.F("m_flMaxNormalVelocity"));
					// Normal velocity pushes the previous position back along the normal by a
					// random speed, scaled by the previous step unless m_bIgnoreDt is set.
					p.V[2] -= p.V[21] * (op.B("m_bIgnoreDt", false) ? speed : speed * previousStep);
				}
				if (op.B("m_bCopyColor", false) || op.B("m_bCopyAlpha", false) || op.B("m_bSetRadius", false)) throw new NotSupportedException("Skinned snapshot column not present in the preserved original rows");
				if (op.F("m_flBoneVelocity") != 0f) throw new NotSupportedException("Initial bone velocity needs a prior skin cache");
				return true; }
			case "C_INIT_InitFromCPSnapshot": {
				Data snapshot = Snapshot(op, "m_nControlPointNumber", 0);
				// The read column defaults to the written field.
				int write = op.I("m_nAttributeToWrite", 0), read = op.I("m_nAttributeToRead", write);
				bool vector = write == 0 || write == 2 || write == 6 || write == 15 || write == 17 || write == 21 || write == 30 || write == 32;
				Data point = snapshot["points"][SnapshotIndex(op, snapshot["points"].Count, false)];
				if (vector) {
					V3 value = SnapshotVector(point, read);
					int local = op.I("m_nLocalSpaceCP", 0);
					// Control point 0 is the default local space; -1 disables it. Positions go
					// through the frame as points and other vectors as directions.
					if (local >= 0) value = write == 0 ? c.Transform(local).Point(value) : c.Transform(local).Direction(value);
					p.V[write] = value;
					if (write == 0) p.V[2] = value;
				} else {
					// Only radius, alpha2 and scratch_float exist as scalar columns, the same
					// columns the lightning generator writes.
					string column = read == 3 ? "radius" : read == 16 ? "alpha2" : read == 18 ? "scratch_float" : null;
					if (column == null) throw new NotSupportedException("Unbaked snapshot scalar column " + read);
					p.S[write] = point.F(column, 0f);
				}
				return true; }
			case "C_INIT_CreateFromParentParticles": {
				var parents = c.ParentParticles;
				// With no parents the particle gets zero lifespan at the zero vector.
				if (parents == null || parents.Count == 0) { p.S[1] = 0f; p.V[0] = p.V[2] = new V3(); return true; }
				if (!snapshotCursors.TryGetValue(op, out int cursor)) cursor = 0;
				int index = op.B("m_bRandomDistribution", false) ? c.Random.Next(parents.Count) : cursor % parents.Count;
				snapshotCursors[op] = cursor + Math.Max(1, (int)op.F("m_flIncrement", 1f));
				Particle parent = parents[index];
				// Sub-frame placement blends the parent's previous and current positions by the
				// child's birth time within the step.
				float blend = op.B("m_bSubFrame", true) ? Inputs.Clamp((p.Born - (c.Age - c.Step)) / c.Step, 0f, 1f) : 1f;
				V3 position = V3.Lerp(parent.V[2], parent.V[0], blend);
				p.V[0] = position;
				// The velocity scale decides how much of the parent's motion the child's previous
				// position inherits. 0 starts it at rest.
				p.V[2] = V3.Lerp(position, parent.V[2], op.F("m_flVelocityScale"));
				p.Parent = parent; p.S[33] = index; p.S[46] = parent.Id; p.SkinPoint = parent.SkinPoint;
				if (p.SkinPoint != null && c.SkinPoint != null) { p.LastSkinPosition = c.SkinPoint(p.SkinPoint).Position; p.HasSkinPosition = true; }
				return true; }
			default: return InitializeMath(op);
			}
		}

		/// <summary>
		/// Moves skinned particles by how far their skin points moved since last evaluated,
		/// shifting both positions so no velocity is added. It does nothing when no skin evaluator
		/// is bound.
		/// </summary>
		public void RefreshSkinnedPresentation() {
			if (Context.SkinPoint == null) return;
			foreach (Particle p in Particles) {
				if (p.SkinPoint == null) continue;
				SkinResult result = Context.SkinPoint(p.SkinPoint);
				if (p.HasSkinPosition) { V3 movement = result.Position - p.LastSkinPosition; p.V[0] += movement; p.V[2] += movement; }
				p.LastSkinPosition = result.Position; p.HasSkinPosition = true;
			}
		}
	}
}
