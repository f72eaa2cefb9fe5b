#!/usr/bin/python3
"""Makes the tiny word-for-word translation pack the tests use in place of a real one.

Run with Debian's python3-onnx from this folder. The encoder passes the token ids through as
last_hidden_state [1, n, 1]; the decoder reads the encoder state at position (decoder length - 1),
maps that id through TABLE and returns it one-hot as logits [1, 1, vocab]. The end token maps to
itself, which ends the output.
"""
import json, os
from onnx import TensorProto, helper, save

VOCAB = ["</s>", "<unk>", "<pad>", "▁hello", "▁bonjour", "▁hallo", "▁language", "语言", "▁speak", "说"]
MAP = {3: 4, 4: 5, 6: 7, 8: 9}  # hello -> bonjour -> hallo, language -> 语言, speak -> 说
TABLE = [MAP.get(i, i) for i in range(len(VOCAB))]
I64, F32 = TensorProto.INT64, TensorProto.FLOAT

def model(name, nodes, inputs, outputs, inits=()):
    graph = helper.make_graph(nodes, name, inputs, outputs, list(inits))
    return helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], ir_version=7)

def const(name, dtype, dims, values):
    return helper.make_tensor(name, dtype, dims, values)

os.makedirs("onnx", exist_ok=True)
save(model("encoder", [
    helper.make_node("Unsqueeze", ["input_ids", "axis2"], ["ids3"]),
    helper.make_node("Cast", ["ids3"], ["last_hidden_state"], to=F32),
], [helper.make_tensor_value_info("input_ids", I64, [1, "n"]), helper.make_tensor_value_info("attention_mask", I64, [1, "n"])],
   [helper.make_tensor_value_info("last_hidden_state", F32, [1, "n", 1])],
   [const("axis2", I64, [1], [2])]), "onnx/encoder_model_quantized.onnx")

save(model("decoder", [
    helper.make_node("Shape", ["input_ids"], ["shape"]),
    helper.make_node("Gather", ["shape", "one"], ["length"]),
    helper.make_node("Sub", ["length", "one"], ["position"]),
    helper.make_node("Gather", ["encoder_hidden_states", "position"], ["state"], axis=1),
    helper.make_node("Cast", ["state"], ["source_id"], to=I64),
    helper.make_node("Reshape", ["source_id", "flat"], ["source_flat"]),
    helper.make_node("Gather", ["table", "source_flat"], ["target_id"]),
    helper.make_node("OneHot", ["target_id", "depth", "off_on"], ["hot"]),
    helper.make_node("Reshape", ["hot", "logits_shape"], ["logits"]),
], [helper.make_tensor_value_info("input_ids", I64, [1, "m"]), helper.make_tensor_value_info("encoder_attention_mask", I64, [1, "n"]),
    helper.make_tensor_value_info("encoder_hidden_states", F32, [1, "n", 1])],
   [helper.make_tensor_value_info("logits", F32, [1, 1, len(VOCAB)])],
   [const("one", I64, [], [1]), const("flat", I64, [1], [1]), const("table", I64, [len(TABLE)], TABLE),
    const("depth", I64, [], [len(VOCAB)]), const("off_on", F32, [2], [0, 1]), const("logits_shape", I64, [3], [1, 1, len(VOCAB)])]),
   "onnx/decoder_model_quantized.onnx")

with open("tokenizer.json", "w", encoding="utf-8") as f:
    json.dump({"model": {"type": "Unigram", "vocab": [[piece, -1.0] for piece in VOCAB]}}, f, ensure_ascii=False)
with open("config.json", "w") as f:
    json.dump({"decoder_start_token_id": 2, "eos_token_id": 0}, f)
