#!/usr/bin/env python3
# Writes the plugin folder's placeholder files into assets/plugin/ (copied next to Quarezo.dll):
# the stand-in bundles victorassets and victornativefx, quarezo_motion.bin (VICMOT01),
# quarezo_reanimation.bin (VICREV01), the native-*.bytes files (VICNAT01), the native texture,
# PNGs and WAVs. These are blank placeholders in the formats the loaders read (see DESIGN §3),
# not the mod's real data. Run: python3 assets/make_assets.py
import math, os, struct, zlib

OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "plugin")
P, W = "particles/abilities/frank/", "particles/weapon_fx/frank/"
BEAM = "materials/particle/beam/bendibeam_mono.vtex"


def write(name, data):
    path = os.path.join(OUT, name)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data.encode() if isinstance(data, str) else data)


def f32(*values): return struct.pack("<%df" % len(values), *values)
def i32(*values): return struct.pack("<%di" % len(values), *values)
def bstr(s): return bytes([len(s)]) + s.encode()  # BinaryWriter string; every name is under 128 bytes
def num(x): return "%g" % x


def nat(v):  # one VICNAT01 value
    if v is None: return b"\0"
    if isinstance(v, bool): return b"\1" + bytes([v])
    if isinstance(v, (int, float)): return b"\2" + struct.pack("<d", v)
    if isinstance(v, str): return b"\3" + i32(len(v.encode())) + v.encode()
    if isinstance(v, list): return b"\4" + i32(len(v)) + b"".join(map(nat, v))
    return b"\5" + i32(len(v)) + b"".join(nat(k) + nat(x) for k, x in v.items())


def save(name, value): write(name, b"VICNAT01" + nat(value))


def quat(axis, degrees):
    n, h = math.sqrt(sum(a * a for a in axis)), math.radians(degrees) / 2
    return [a / n * math.sin(h) for a in axis] + [math.cos(h)]


# Model skeleton: name, parent, local position in metres (rest rotations are identity).
SKELETON = [("root_motion", "mdlvictor", (0, 0, 0)), ("pelvis", "root_motion", (0, .95, 0)),
            ("spine_0", "pelvis", (0, .1, 0)), ("spine_1", "spine_0", (0, .12, 0)), ("spine_2", "spine_1", (0, .12, 0)),
            ("spine_3", "spine_2", (0, .12, 0)), ("head", "spine_3", (0, .2, 0)),
            ("arm_upper_L", "spine_3", (.18, .05, 0)), ("arm_lower_L", "arm_upper_L", (.28, 0, 0)), ("hand_L", "arm_lower_L", (.25, 0, 0)),
            ("arm_upper_R", "spine_3", (-.18, .05, 0)), ("arm_lower_R", "arm_upper_R", (-.28, 0, 0)), ("hand_R", "arm_lower_R", (-.25, 0, 0)),
            ("weaponPivot", "hand_R", (-.05, 0, .03)), ("weapon", "weaponPivot", (0, 0, .05)), ("muzzle_fx", "weapon", (0, .04, .2)),
            ("leg_upper_L", "pelvis", (.1, -.05, 0)), ("leg_lower_L", "leg_upper_L", (0, -.42, 0)),
            ("leg_upper_R", "pelvis", (-.1, -.05, 0)), ("leg_lower_R", "leg_upper_R", (0, -.42, 0)), ("frank_geo", "mdlvictor", (0, 0, 0))]
REST = {name: pos for name, _, pos in SKELETON}
BONES = [name for name, _, _ in SKELETON if name not in ("root_motion", "muzzle_fx", "frank_geo")]

# victorassets: mdlvictor with one skinned mesh of two submeshes and two glTF-style materials.
verts = [(-.2, 1, .05), (.2, 1, .05), (0, 1.5, .05), (-.1, .5, 0), (.1, .5, 0), (0, .9, 0)]
write("victorassets", "\n".join(["# Quarezo placeholder bundle (stand-in text format), written by make_assets.py",
    "shader gltf/pbrmetallicroughness baseColorTexture", "texture frank_body_color 4 4", "texture frank_gear_color 4 4",
    "material frank_body gltf/pbrmetallicroughness baseColorTexture=frank_body_color",
    "material frank_gear gltf/pbrmetallicroughness baseColorTexture=frank_gear_color",
    "mesh frank_mesh " + ";".join(",".join(map(num, v)) for v in verts) + " 0,1,2 3,4,5", "gameobject mdlvictor"]
    + ["node %s %s %s 0,0,0,1" % (n, p, ",".join(map(num, pos))) for n, p, pos in SKELETON]
    + ["skin frank_geo frank_mesh frank_body,frank_gear " + ",".join(BONES), "animator mdlvictor", ""]))

# victornativefx: the four effect shaders with the float properties set on their materials, and the bolt texture.
write("victornativefx", "\n".join(["# Quarezo placeholder effect bundle (stand-in text format), written by make_assets.py",
    "shader assets/nativeport/nativerope.shader _SrcBlend=1 _DstBlend=10 _RgbAlpha=0 _Saturate=1 _SelfIllum=0 _Overbright=1 _AddSelf=0 _MainTex",
    "shader assets/nativeport/nativespritecard.shader _NativeRevision=202 _SrcBlend=1 _DstBlend=10 _BlendOp=0 _ZTest=4 _ScreenSpace=0"
    " _LayerCount=0 _OutputMode=0 _UnsignedBlendAlpha=1 _ClampLayers=1 _EffectOpacity=1 _UseVertexColors=0 _BlendFrames=1 _CropFrames=0"
    " _MaxLuminanceFrameBlend=0 _SelfIllum=0 _Diffuse=1 _Overbright=1 _AddSelf=0 _Saturate=0 _Desaturation=0 _DepthBias=0"
    " _AlphaReference=0 _Feathering=0 _FeatheringFilter=1 _Layer0 _Layer1 _Layer2 _Layer3 _Layer4",
    "shader assets/nativeport/nativemodel.shader _Cull=2 _ZWrite=1 _SrcBlend=1 _DstBlend=0 _AdvancedTranslucency=0 _TransBlend=0 _Opacity=1"
    " _AnglePower=0 _IllumEnabled=0 _IllumAlbedo=1 _UseFresnel=0 _FresnelExponent=5 _TintMaskEnabled=1 _IllumScale=1 _TimeAge=0",
    "shader assets/nativeport/nativeprojected.shader _Opacity=1 _SlopeFade=0 _SlopeSharpness=1 _EdgeWidth=0 _Cutoff=0 _CutoffWidth=0.1"
    " _Triplanar=0 _FlipU=0 _IllumScale=1", "texture assets/resources/victornative/bendibeam_mono.png 4 4", ""]))

# quarezo_motion.bin: 9-frame clips that rotate bones around their rest pose; loops do a full sine,
# one-shots go out and back.
X, Y, Z = (1, 0, 0), (0, 1, 0), (0, 0, 1)
CLIPS = {"weapon_stand_idle": (3, True, {"spine_1": (X, 3), "head": (Y, 5), "arm_upper_L": (Z, 4)}),
         "jump_ground": (.4, False, {"leg_upper_L": (X, -30), "leg_upper_R": (X, -30), "leg_lower_L": (X, 40), "leg_lower_R": (X, 40)}),
         "in_air_loop_apex": (1, True, {"leg_upper_L": (X, 15), "leg_upper_R": (X, -15), "arm_upper_L": (Z, 20), "arm_upper_R": (Z, -20)}),
         "reload_idle": (2.4, False, {"arm_upper_L": (X, -40), "arm_lower_L": (Y, 60), "hand_R": (Z, 30), "weaponPivot": (X, 40)}),
         "reload_run": (2.4, False, {"arm_upper_L": (X, -40), "arm_lower_L": (Y, 60), "hand_R": (Z, 30), "weaponPivot": (X, 40), "spine_1": (Y, 10)}),
         "shoot_idle": (.2, False, {"arm_upper_R": (X, -15), "arm_lower_R": (X, -10), "weaponPivot": (X, -20)}),
         "ability_pain_battery": (.8, False, {"arm_upper_L": (X, -80), "arm_lower_L": (X, -20), "spine_2": (Y, 20)}),
         "ability_jumpstart_no_path": (1, False, {"spine_0": (X, 20), "leg_upper_L": (X, -40), "leg_upper_R": (X, -40), "arm_upper_L": (Z, 40), "arm_upper_R": (Z, -40)}),
         "ability_reanimation": (1.2, False, {"spine_1": (X, -25), "head": (X, -20), "arm_upper_L": (Z, 60), "arm_upper_R": (Z, -60)})}
for k, d in enumerate(["n", "ne", "e", "se", "s", "sw", "w", "nw"]):
    swing = (math.cos(math.radians(45 * k)), 0, -math.sin(math.radians(45 * k)))  # legs swing along the run direction
    CLIPS["weapon_run_" + d] = (.8, True, {"leg_upper_L": (swing, 30), "leg_upper_R": (swing, -30), "arm_upper_L": (X, -15), "spine_1": (Y, 5)})
    CLIPS["out_of_combat_run_" + d] = (.7, True, {"leg_upper_L": (swing, 45), "leg_upper_R": (swing, -45), "arm_upper_L": (X, -30), "arm_upper_R": (X, 30)})
motion = b"VICMOT01" + i32(len(BONES)) + b"".join(map(bstr, BONES)) + i32(len(CLIPS))
for name, (duration, loop, moves) in CLIPS.items():
    motion += bstr(name) + f32(duration) + i32(9)
    for frame in range(9):
        wave = math.sin(frame / 8 * math.pi * (2 if loop else 1))
        for bone in BONES:
            axis, degrees = moves.get(bone, (X, 0))
            motion += f32(*REST[bone], *quat(axis, degrees * wave), 1, 1, 1)
write("quarezo_motion.bin", motion)

# quarezo_reanimation.bin: the revive anchors as a small skeleton, one triangle per bone split over
# two meshes ("body", "gear"), and a clip in which the parts float apart and come back.
REVIVE = [("pelvis_upper_fx", -1, (0, 1, 0)), ("chest_lower_fx", 0, (0, .15, 0)), ("chest", 1, (0, .15, 0)), ("chest_upper_fx", 2, (0, .12, 0)),
          ("neck_fx", 3, (0, .15, 0)), ("l_arm_upper_fx", 3, (.2, 0, 0)), ("l_arm_lower_fx", 5, (.28, 0, 0)), ("l_hand_fx", 6, (.25, 0, 0)),
          ("r_arm_upper_fx", 3, (-.2, 0, 0)), ("arm_upper_R_fx", 3, (-.21, 0, 0)), ("r_arm_lower_fx", 8, (-.28, 0, 0)),
          ("l_boot_upper_fx", 0, (.1, -.5, 0)), ("l_boot_lower_fx", 11, (0, -.4, 0)), ("r_boot_upper_fx", 0, (-.1, -.5, 0)), ("r_boot_lower_fx", 13, (0, -.4, 0))]
world = []
for name, parent, pos in REVIVE:
    world.append([a + (world[parent][i] if parent >= 0 else 0) for i, a in enumerate(pos)])
rev = b"VICREV01" + i32(len(REVIVE))
for (name, parent, pos), (x, y, z) in zip(REVIVE, world):
    rev += bstr(name) + i32(parent) + f32(*pos, 0, 0, 0, 1, 1, 1, 1) + f32(1, 0, 0, -x, 0, 1, 0, -y, 0, 0, 1, -z, 0, 0, 0, 1)
rev += i32(2)
for slot, first in (("body", 0), ("gear", 1)):
    bones = range(first, len(REVIVE), 2)
    rev += bstr(slot) + i32(3 * len(bones))
    for b in bones:
        for dx, dy in ((-.05, 0), (.05, 0), (0, .08)):
            rev += f32(world[b][0] + dx, world[b][1] + dy, world[b][2], 0, 0, -1, dx * 10 + .5, dy * 10) + i32(b, 0, 0, 0) + f32(1, 0, 0, 0)
    rev += i32(3 * len(bones)) + i32(*range(3 * len(bones)))
rev += f32(3) + i32(9)
for frame in range(9):
    lift = math.sin(frame / 8 * math.pi)
    for i, (name, parent, pos) in enumerate(REVIVE):
        drift = ((i % 3 - 1) * .15, .25, ((i // 3) % 3 - 1) * .1)
        rev += f32(*[p + d * lift for p, d in zip(pos, drift)], *quat(Y, 40 * lift * (1 if i % 2 else -1)), 1, 1, 1)
write("quarezo_reanimation.bin", rev)

# native-animation.bytes: bone list, layer masks, and clip events (reload sounds, ability particles).
UPPER = [b for b in BONES if b.startswith(("spine_1", "spine_2", "spine_3", "head", "arm", "hand", "weapon"))]
ARMS = [b for b in BONES if b.startswith(("arm", "hand", "weapon"))]
def sound(t, tag): return {"_class": "CNmLegacyEvent", "m_animEventClassName": "AE_TAGGED_SOUND", "m_flStartTime": {"m_flValue": t}, "m_KV": {"name": tag}}
def spawn(t, graph): return {"_class": "CNmParticleEvent", "m_flStartTime": {"m_flValue": t}, "m_hParticleSystem": P + graph + ".vpcf", "m_type": "Create", "m_config": ""}
save("native-animation.bytes", {"bones": BONES,
    "masks": {"Cast_UpperBody": [float(b in UPPER) for b in BONES], "FullBody": [1.0] * len(BONES),
              "Reload_Idle": [float(b in ARMS) for b in BONES], "Reload_Haspath": [float(b in ARMS) for b in BONES]},
    "clips": {"ability_jumpstart_no_path": {"events": [spawn(.1, "frank_shock_projectile_impact")]},
              "ability_jumpstart_pop": {"events": [spawn(.1, "frank_shock_projectile_impact")]},
              "ability_pain_battery": {"events": [spawn(.3, "frank_shock_muzzle_flash")]},
              "ability_reanimation": {"events": [spawn(.2, "frank_shock_projectile_impact")]},
              "reload_idle": {"events": [sound(.3, "reload_mid_01"), sound(.6, "reload_mid_02"), sound(.9, "reload_end")]},
              "reload_run": {"events": []}}})

# native-attachments.bytes: the three coil sockets (offsets in inches); the forearm one blends two bones.
def socket(names, offsets, weights):
    n = len(names)
    return {"m_nInfluences": n, "m_influenceNames": names, "m_bInfluenceRootTransform": [False] * n, "m_vInfluenceOffsets": offsets,
            "m_vInfluenceRotations": [[0, 0, 0, 1]] * n, "m_influenceWeights": weights, "m_bIgnoreRotation": False}
save("native-attachments.bytes", {"shoulder_bolt_l_fx": socket(["arm_upper_L"], [[0, 3, 0]], [1]),
    "shoulder_bolt_r_fx": socket(["arm_upper_R"], [[0, 3, 0]], [1]),
    "forearm_bolt_l_fx": socket(["arm_lower_L", "hand_L"], [[-2, 1, 0], [2, 1, 0]], [.5, .5])})

# native-graphs.bytes: one-shot bursts, sprites that run until stopped, rope bolts and the aura ring.
def sprites(emitter, cp=0, children=()):
    graph = {"m_ConstantColor": [128, 250, 195], "m_Emitters": [emitter],
             "m_Initializers": [{"_class": "C_INIT_CreateWithinSphereTransform", "m_TransformInput": {"m_nControlPoint": cp}, "m_fRadiusMax": 4, "m_fSpeedMax": 60}],
             "m_Operators": [{"_class": "C_OP_BasicMovement", "m_Gravity": [0, 0, -100]}, {"_class": "C_OP_Decay"}],
             "m_Renderers": [{"_class": "C_OP_RenderSprites", "m_vecTexturesInput": [{"m_bReplaceTextureWithGradient": True}]}]}
    if children: graph["m_Children"] = [{"m_ChildRef": P + c + ".vpcf"} for c in children]
    return graph
ONCE = {"_class": "C_OP_InstantaneousEmitter", "m_nParticlesToEmit": 3}
KEEP = {"_class": "C_OP_ContinuousEmitter", "m_flEmitRate": 12}
def rope(blend): return {"m_flConstantLifespan": .25, "m_Emitters": [{"_class": "C_OP_ContinuousEmitter", "m_flEmitRate": 120, "m_flEmissionDuration": .3}],
    "m_Operators": [{"_class": "C_OP_Decay"}], "m_Renderers": [{"_class": "C_OP_RenderRopes", "m_flDiffuseAmount": 0,
    "m_nOutputBlendMode": "PARTICLE_OUTPUT_BLEND_MODE_" + blend, "m_vecTexturesInput": [{"m_hTexture": BEAM}]}]}
def ring(children=()):  # 32 rope points on a circle of control point 2's x (the aura radius), following control point 0
    graph = {"m_flConstantLifespan": 1, "m_Emitters": [{"_class": "C_OP_ContinuousEmitter", "m_flEmitRate": 32}],
             "m_Initializers": [{"_class": "C_INIT_RingWave", "m_flParticlesPerOrbit": 32, "m_bEvenDistribution": True,
                                 "m_flInitialRadius": {"m_nType": "PF_TYPE_CONTROL_POINT_COMPONENT", "m_nControlPoint": 2, "m_nVectorComponent": 0}}],
             "m_Operators": [{"_class": "C_OP_PositionLock"}, {"_class": "C_OP_Decay"}],
             "m_Renderers": [{"_class": "C_OP_RenderRopes", "m_nMinTesselation": 2, "m_bClosedLoop": True, "m_vecTexturesInput": [{"m_hTexture": BEAM}]}]}
    if children: graph["m_Children"] = [{"m_ChildRef": P + c + ".vpcf"} for c in children]
    return graph
graphs = {P + "frank_painaura_aura.vpcf": ring(["frank_painaura_aura_mist", "frank_painaura_aura_arcs"]), P + "frank_painaura_aura_aoe.vpcf": ring(),
          P + "frank_shock_projectile_trail.vpcf": rope("ALPHA"), P + "frank_shock_projectile_rope.vpcf": rope("ADD"),
          P + "frank_revive_death.vpcf": sprites(ONCE, 0, ["frank_revive_death_mist", "frank_revive_death_arcs"]),
          P + "frank_ambient.vpcf": sprites(KEEP, 11)}
for name in ["frank_shock_muzzle_flash", "frank_shock_projectile_impact", "frank_revive_explode", "frank_revive_death_mist", "frank_revive_death_arcs"]:
    graphs[P + name + ".vpcf"] = sprites(ONCE)
for name in ["frank_painaura_aura_debuff", "frank_shock_target_ready_buff", "frank_shock_cast", "frank_shock_cast_build", "frank_shock_debuff",
             "frank_jumpstart_buff", "frank_revive_marker", "frank_revive_death_debuff", "frank_painaura_aura_mist", "frank_painaura_aura_arcs"]:
    graphs[P + name + ".vpcf"] = sprites(KEEP)
graphs.update({W + "frank_muzzle_flash.vpcf": sprites(ONCE), W + "frank_tracer_impact.vpcf": sprites(ONCE), W + "frank_tracer.vpcf": sprites(KEEP)})
save("native-graphs.bytes", graphs)
for name in ["hitboxes", "snapshots", "materials", "particle-meshes"]:
    save("native-%s.bytes" % name, {})

# native-textures: the rope beam as one white 4x4 DXT1 mip.
save("native-textures/native-textures.bytes", {BEAM: {"format": 1, "width": 4, "height": 4, "mip_count": 1, "gpu_file": "bendibeam_mono.gpu", "gpu_bytes": 8}})
write("native-textures/bendibeam_mono.gpu", b"\xff\xff\xff\xff\0\0\0\0")


def png(size=4):  # blank white RGBA image
    def chunk(kind, data): return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + b"\xff" * 4 * size for _ in range(size))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b"")
for name in ["icons/" + n for n in ["pistol", "battery", "jumpstart", "aura", "reanimation"]] + ["native-aura/ground_alpha", "native-aura/beam_liquid_viscous",
             "quarezo-select-face"] + ["fx/" + n for n in ["aura_inner", "aura_outer", "aura_cloud", "aura_shell", "ground", "bolt", "arc0", "arc1", "arc2", "glow", "revive"]]:
    write(name + ".png", png())


def wav(hz):  # 0.2 s quiet tone, mono 16-bit PCM at 44100 Hz, faded in and out
    n = 8820
    data = b"".join(struct.pack("<h", int(1500 * math.sin(math.pi * i / n) * math.sin(2 * math.pi * hz * i / 44100))) for i in range(n))
    return b"RIFF" + i32(36 + len(data)) + b"WAVE" + b"fmt " + struct.pack("<IHHIIHH", 16, 1, 1, 44100, 88200, 2, 16) + b"data" + i32(len(data)) + data
SOUNDS = ["select", "use_power1", "use_power2", "use_power3", "use_power4", "weapon_fire_main", "wpn_reload_start", "wpn_reload_mid1",
          "wpn_reload_mid2", "wpn_reload_end", "pain_battery_cast", "pain_battery_hit", "jumpstart_cast", "jumpstart_buff_active",
          "jumpstart_buff_expire", "pain_aura_cast", "pain_aura_lp", "pain_aura_deactivate", "reanimation_start", "reanimation_explosion"]
for k, name in enumerate(SOUNDS):
    write("audio/frank_%s_01.wav" % name, wav(330 + 20 * k))
