// Capillary close: the surface drains toward the menu centre. The body shrinks inward while thin
// radial channels hold the last of it a little longer, and everything flows toward the centre.
// s0: the baked surface (premultiplied). c0.x: progress, 0 (unchanged) to 1 (gone).
// c2.xy: menu centre in the surface's 0..1 coordinates. c3.xy: surface size over the menu radius,
// so (uv - centre) * extent is the position in menu radii.
ps_2_0
def c1, 5.0, 0.5, 20.0, 1.5
def c4, 0.12, 60.0, 0.6, 6.0
def c5, 1.0, 0.0001, 0.25, 0.5
dcl t0.xy
dcl_2d s0

// p: position in menu radii; r: its length; d: its direction
add r0.xy, t0, -c2
mul r0.xy, r0, c3
dp2add r1.x, r0, r0, c5.y
rsq r1.y, r1.x
mul r1.z, r1.x, r1.y
mul r2.xy, r0, r1.y

// Channels are rays of constant direction: the distance of d*5 to the nearest half-integer line.
mad r2.xy, r2, c1.x, c1.y
frc r2.xy, r2
add r2.xy, r2, -c1.y
abs r2.xy, r2
min r2.w, r2.x, r2.y

// rest = 1 - progress; the body's edge retreats from 1.5 radii to the centre.
add r3.x, c5.x, -c0.x
mul r3.y, r3.x, c1.w
add r3.z, r3.y, -r1.z
mul_sat r3.z, r3.z, c1.z

// A channel narrows with the rest and reaches 0.6 rest radii beyond the body.
mul r3.w, r3.x, c4.x
add r4.x, r3.w, -r2.w
mul_sat r4.x, r4.x, c4.y
mad r4.y, r3.x, c4.z, r3.y
add r4.y, r4.y, -r1.z
mul_sat r4.y, r4.y, c4.w
mul r4.x, r4.x, r4.y
max r4.w, r3.z, r4.x

// Flow: each pixel shows what lay further out, more so inside a channel.
mad r5.x, r4.x, c5.w, c5.z
mul r5.x, r5.x, c0.x
add r6.xy, t0, -c2
mad r6.xy, r6, r5.x, t0
texld r7, r6, s0

// Premultiplied output: colour and alpha fade together.
mul r7, r7, r4.w
mov oC0, r7
