/*
 * Holds one named field's string value, its visibility, lock and import flags, and the set of
 * error codes raised against it, and derives a one-letter status from those codes. The Value,
 * Locked and Hidden setters raise ValueChanged only when the stored value actually changes.
 * SetValueNoEvent and SetHiddenNoLose change state without raising the event. Status looks up
 * error message types and the field's business definition through RulesController.
 */
using System;
using System.Collections.Generic;
using System.Data;
using garmeTra;

namespace BusinessRulesLibrary {
    public class FieldData {
        private string _value;
        private bool _locked;
        private bool _hidden;

        public string Name { get; set; }

        public string Value {
            get { return _value; }
            set {
                if (_value == value) {
                    return;
                }

                _value = value;
                RaiseValueChangedEvent();
            }
        }

        public event EventHandler ValueChanged;

        public void SetValueNoEvent(string value) {
            _value = value;
        }

        public bool ExternalField { get; set; }

        public bool Overridden { get; set; }

        /// <summary>
        /// Returns 0 for a field not marked external, 1 for an external field left as imported, and
        /// 2 for an external field that has been overridden.
        /// </summary>
        public int ImportStatus {
            get {
                if (!ExternalField) {
                    return 0;
                }

                if (!Overridden) {
                    return 1;
                }

                return 2;
            }
        }

        /// <summary>
        /// Errors must be non-null. When the error message table exists, the first code of Edit
        /// type returns "E", and the first code of Deleted type or with no table entry returns "D".
        /// If several such codes exist, the result follows the HashSet's enumeration order. Without
        /// the table, -1 counts as an error and any positive code returns "E".
        /// </summary>
        public string Status {
            get {
                bool hasError = false;
                bool hasWarning = false;

                foreach (int errorCode in Errors) {
                    if (RulesController.ErrorMessages != null) {
                        try {
                            switch (RulesController.ErrorMessages[errorCode].Type) {
                                case ErrorType.Error: {
                                        hasError = true;
                                        break;
                                    }
                                case ErrorType.Warning: {
                                        hasWarning = true;
                                        break;
                                    }
                                case ErrorType.Edit: {
                                        return "E";
                                    }
                                case ErrorType.Deleted: {
                                        return "D";
                                    }
                                default: {
                                        throw new EvaluateException("Unknown Error Type Found.");
                                    }
                            }
                        } catch (KeyNotFoundException) {
                            return "D";
                        }
                    } else {
                        hasError = hasError || errorCode == -1;

                        if (errorCode > 0) {
                            return "E";
                        }
                    }
                }

                // After the error scan, a hidden field or one without rules gives "C", an empty
                // value or an error gives "B", a warning gives "W", and anything else gives "C".
                BusinessFieldDefinition bfd = RulesController.GetBusinessFieldDefinitionByFieldName(Name);

                if (Hidden || bfd?.Rules == null) {
                    return "C";
                }

                if (string.IsNullOrEmpty(Value) | hasError) {
                    return "B";
                }

                if (!hasWarning) {
                    return "C";
                }

                return "W";
            }
        }

        public bool Locked {
            get { return _locked; }
            set {
                if (_locked == value) {
                    return;
                }

                _locked = value;
                RaiseValueChangedEvent();
            }
        }

        public bool Hidden {
            get { return _hidden; }
            set {
                // Hiding with ClearValue set empties the value without raising ValueChanged for
                // it, and does so even when the field is already hidden.
                if (value && ClearValue) {
                    _value = "";
                }

                if (_hidden == value) {
                    return;
                }

                _hidden = value;
                RaiseValueChangedEvent();
            }
        }

        /// <summary>
        /// Unlike Hidden, this clears the value only when clearVal is true, ignores ClearValue, and
        /// raises no event.
        /// </summary>
        public void SetHiddenNoLose(bool value, bool clearVal = false) {
            if (value && clearVal) {
                _value = "";
            }

            _hidden = value;
        }

        public bool ClearValue { get; set; }

        public HashSet<int> Errors { get; set; }

        /// <summary>
        /// Sends null event args; since it is public, it can also signal changes made through the
        /// no-event setters.
        /// </summary>
        public void RaiseValueChangedEvent() {
            ValueChanged?.Invoke(this, null);
        }

        public FieldData() : this("", "", false, new HashSet<int>()) {
        }

        public FieldData(string name) : this(name, "", false, new HashSet<int>()) {
        }

        public FieldData(string name, string value) : this(name, value, false, new HashSet<int>()) {
        }

        /// <summary>
        /// Assigns through the property setters; ClearValue is still false at this point, so a
        /// hidden field keeps its initial value.
        /// </summary>
        public FieldData(string name, string value, bool hidden, HashSet<int> errors) {
            Name = name;
            Value = value;
            Hidden = hidden;
            Errors = errors;
        }
    }
}
