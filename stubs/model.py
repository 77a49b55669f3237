#!/usr/bin/python3
# Stand-in for the speech model (Voice/freococo-int8.onnx), which can't be had here.
# It hears tones, not speech: every 20 ms frame (320 samples at 16 kHz) becomes the id of
# whichever of four tones, 500, 1000, 1500 or 2000 Hz, holds the most energy, or the blank id 0
# when none passes a floor. stubs/vocab.json spells the ids as Burmese syllables and "|".
# Usage: model.py OUTPUT.onnx
import sys
import numpy as np
from onnx import TensorProto, helper, numpy_helper, save

FRAME, RATE, TONES, FLOOR = 320, 16000, (500, 1000, 1500, 2000), 20.0

t = np.arange(FRAME) / RATE
# Cosine rows for every tone, then sine rows: a Conv with stride FRAME projects each frame on them.
weights = np.array([np.cos(2 * np.pi * f * t) for f in TONES] + [np.sin(2 * np.pi * f * t) for f in TONES], np.float32)
n = len(TONES)
nodes = [
    helper.make_node("Reshape", ["audio", "shape3"], ["x"]),
    helper.make_node("Conv", ["x", "weights"], ["proj"], strides=[FRAME]),
    helper.make_node("Mul", ["proj", "proj"], ["squares"]),
    helper.make_node("Reshape", ["squares", "shape4"], ["parts"]),
    helper.make_node("ReduceSum", ["parts", "axis1"], ["energy"], keepdims=0),
    helper.make_node("Slice", ["energy", "zero", "one", "axis1"], ["first"]),
    helper.make_node("Mul", ["first", "nought"], ["zeros"]),
    helper.make_node("Add", ["zeros", "floor"], ["blank"]),
    helper.make_node("Concat", ["blank", "energy"], ["scores"], axis=1),
    helper.make_node("ArgMax", ["scores"], ["ids"], axis=1, keepdims=0),
]
constants = [
    numpy_helper.from_array(weights.reshape(2 * n, 1, FRAME), "weights"),
    numpy_helper.from_array(np.array([1, 1, -1], np.int64), "shape3"),
    numpy_helper.from_array(np.array([1, 2, n, -1], np.int64), "shape4"),
    numpy_helper.from_array(np.array([1], np.int64), "axis1"),
    numpy_helper.from_array(np.array([0], np.int64), "zero"),
    numpy_helper.from_array(np.array([1], np.int64), "one"),
    numpy_helper.from_array(np.array(0, np.float32), "nought"),
    numpy_helper.from_array(np.array(FLOOR, np.float32), "floor"),
]
graph = helper.make_graph(
    nodes, "tones",
    [helper.make_tensor_value_info("audio", TensorProto.FLOAT, [1, "samples"])],
    [helper.make_tensor_value_info("ids", TensorProto.INT64, [1, "frames"])],
    constants)
save(helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)]), sys.argv[1])
