"""Shared by the AI usage stand-ins (stubs/ai-usage/claude, codex_usage_service.py): reads a
ledger of usage events and computes a window's used percent and reset time from it."""
import json
from datetime import datetime, timedelta, timezone


def load(path):
    with open(path, encoding="utf-8") as handle:
        return json.load(handle)


def when(text):
    moment = datetime.fromisoformat(text.replace("Z", "+00:00"))
    return moment if moment.tzinfo else moment.replace(tzinfo=timezone.utc)


def window(events, seconds, capacity, now):
    """Used percent of capacity over the events in the last `seconds`, and when the window resets:
    the oldest counted event's time plus the window's length, or a full length from now."""
    start = now - timedelta(seconds=seconds)
    counted = [e for e in events if start < when(e["at"]) <= now]
    used = sum(float(e.get("units", 0)) for e in counted)
    percent = min(100.0, round(used * 100.0 / float(capacity), 1))
    oldest = min((when(e["at"]) for e in counted), default=now)
    return percent, oldest + timedelta(seconds=seconds)
