"""Slices monster sprite sheets into frames for the Batch Studio of Visual Slicer Pro.

Each sheet is cut into rows x cols equal cells. In each cell, pixels whose alpha is below the
threshold become fully transparent, and the frame is the bounding box of the rest, scaled down (never
up) to fit a size x size transparent canvas. Frames that are empty or touch their cell's border are
flagged for review; none is ever approved. The sheets are only read. A manifest.json in the output
lists every frame and ends with a summary.
"""
import argparse
import fnmatch
import json
import os
import sys

import cv2
import numpy as np


def parse_arguments():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--input", required=True, help="folder of sheets, or one sheet file")
    parser.add_argument("--output", required=True, help="new, empty output folder")
    parser.add_argument("--rows", type=int, required=True)
    parser.add_argument("--cols", type=int, required=True)
    parser.add_argument("--size", type=int, required=True, help="edge of the square output canvas")
    parser.add_argument("--threshold", type=int, required=True, help="alpha below this is background")
    parser.add_argument("--pattern", default="*.png", help="file filter for a folder input")
    parser.add_argument("--catalog", help="JSON object: sheet name without extension -> monster name")
    return parser.parse_args()


def find_sheets(source, pattern):
    if os.path.isfile(source):
        return [source]
    names = sorted(name for name in os.listdir(source)
                   if fnmatch.fnmatch(name, pattern) and os.path.isfile(os.path.join(source, name)))
    return [os.path.join(source, name) for name in names]


def read_sheet(path):
    """Reads the sheet as BGRA; a sheet without alpha counts as opaque. None when unreadable."""
    image = cv2.imdecode(np.fromfile(path, dtype=np.uint8), cv2.IMREAD_UNCHANGED)
    if image is None:
        return None
    if image.ndim == 2:
        return cv2.cvtColor(image, cv2.COLOR_GRAY2BGRA)
    if image.shape[2] == 3:
        return cv2.cvtColor(image, cv2.COLOR_BGR2BGRA)
    return image


def slice_cell(cell, size, threshold):
    """Returns the frame on its canvas and the cell's quality flags."""
    cell = cell.copy()
    content = cell[:, :, 3] >= threshold
    cell[~content] = 0
    canvas = np.zeros((size, size, 4), dtype=np.uint8)
    if not content.any():
        return canvas, ["empty"]
    flags = []
    if content[0, :].any() or content[-1, :].any() or content[:, 0].any() or content[:, -1].any():
        flags.append("edge")
    ys, xs = np.nonzero(content)
    frame = cell[ys.min():ys.max() + 1, xs.min():xs.max() + 1]
    height, width = frame.shape[:2]
    scale = min(1.0, size / max(height, width))
    if scale < 1.0:
        width, height = max(1, round(width * scale)), max(1, round(height * scale))
        frame = cv2.resize(frame, (width, height), interpolation=cv2.INTER_AREA)
    top, left = (size - height) // 2, (size - width) // 2
    canvas[top:top + height, left:left + width] = frame
    return canvas, flags


def main():
    args = parse_arguments()
    sheets = find_sheets(args.input, args.pattern)
    if not sheets:
        print(f"Keine Sheets gefunden: {args.input} ({args.pattern})", file=sys.stderr)
        return 1
    catalog = {}
    if args.catalog:
        with open(args.catalog, encoding="utf-8") as stream:
            catalog = json.load(stream)
    os.makedirs(args.output, exist_ok=True)
    manifest_sheets, frame_count, review_count = [], 0, 0
    for done, path in enumerate(sheets, start=1):
        image = read_sheet(path)
        if image is None:
            print(f"Sheet kann nicht gelesen werden: {path}", file=sys.stderr)
            return 2
        file_name = os.path.basename(path)
        stem = os.path.splitext(file_name)[0]
        os.makedirs(os.path.join(args.output, stem), exist_ok=True)
        height, width = image.shape[:2]
        frames = []
        for row in range(args.rows):
            for column in range(args.cols):
                cell = image[row * height // args.rows:(row + 1) * height // args.rows,
                             column * width // args.cols:(column + 1) * width // args.cols]
                canvas, flags = slice_cell(cell, args.size, args.threshold)
                frame_file = f"{stem}/r{row + 1:02d}_c{column + 1:02d}.png"
                cv2.imencode(".png", canvas)[1].tofile(os.path.join(args.output, frame_file))
                frames.append({"row": row + 1, "column": column + 1, "file": frame_file,
                               "flags": flags, "approved": False})
                frame_count += 1
                review_count += 1 if flags else 0
        manifest_sheets.append({"file": file_name, "name": catalog.get(stem), "frames": frames})
        print(f"PROGRESS {done}/{len(sheets)} {file_name}", flush=True)
    manifest = {
        "options": {"input": args.input, "rows": args.rows, "cols": args.cols, "size": args.size,
                    "threshold": args.threshold, "pattern": args.pattern, "catalog": args.catalog},
        "sheets": manifest_sheets,
        "summary": {"sheets": len(manifest_sheets), "frames": frame_count, "needsReview": review_count},
    }
    with open(os.path.join(args.output, "manifest.json"), "w", encoding="utf-8") as stream:
        json.dump(manifest, stream, ensure_ascii=False, indent=2)
    return 0


if __name__ == "__main__":
    sys.exit(main())
